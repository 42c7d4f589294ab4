// The effect every model shares (fx_4_0): the variables the code sets by name or semantic and
// one simple pass for each technique it asks for.

// Transformation
float4x4 mWorldViewProj : WORLDVIEWPROJECTION;
float4x4 mWorldView : WORLDVIEW;
float4x4 mWorld : WORLD;
float4x4 mView;
float4x4 mProj : PERSPECTIVE_PROJECTION;
float4x4 mInverseView : INVERSE_VIEW;
float4x4 mInverseWorldView : INVERSE_WORLDVIEW;
float4x4 mInverseWorld : INVERSE_WORLD;
float4x4 mWhiteWorldViewProj : WHITE_WORLDVIEWPROJECTION;
float4x4 mWhiteWorldView : WHITE_WORLDVIEW;
float4x4 mWhiteWorld : WHITE_WORLD;
float4x4 mWhiteProj : WHITE_PERSPECTIVE_PROJECTION;
float4x4 mWhiteInverseView : WHITE_INVERSE_VIEW;
float4x4 mWhiteInverseWorldView : WHITE_INVERSE_WORLDVIEW;
float4x4 mWhiteInverseWorld : WHITE_INVERSE_WORLD;
float4x4 mViewProjInverse;
float4x4 mViewProjPrevious;
float4 leftTop : LEFTTOP;
float4 rightBottom : RIGHTBOTTOM;

// Light and material
float4x4 mLight;
float4x4 mProjLight;
float3 lightDirection;
float3 lightColorAmbient;
float3 lightColorDiffuse;
float4 lightEnable : LIGHTENABLE;
float kA;
float kD;
float kS;
float nS;
float3 spotPosition : SPOT_POSITION0;
float3 spotDirection : SPOT_DIRECTION0;
float4 spotDiffuse : SPOT_DIFFUSECOLOR0;
float4 spotAmbient : SPOT_AMBIENTCOLOR0;
float4 spotSpecular : SPOT_SPECULARCOLOR0;
float spotExponent : SPOT_EXPONENT0;
float spotStopAngle : SPOT_STOPANGLE0;

// Switches
bool doShadowMapping;
bool doHeatHaze;
float timeInterpolation;
float particleOpacity;

// Textures
Texture2D opacityTexture;
Texture2D normalTexture;
Texture2D specularTexture;
Texture2D reflectiveMap : REFLECTIVEMAP;
Texture2D envMap : CUBEENVMAP2D;
Texture2D shadowMapTexture;
Texture2D bloomTexture;
Texture2D finalSceneTexture;
Texture2D heatHazeTexture;
Texture2D motionBlurDepthTexture;
Texture2D blurMaskTexture;

SamplerState linearSampler
{
    Filter = MIN_MAG_MIP_LINEAR;
    AddressU = Clamp;
    AddressV = Clamp;
};

struct VS_INPUT
{
    float3 pos : POSITION;
    float3 normal : NORMAL;
    float2 tex : TEXCOORD;
};

struct PS_INPUT
{
    float4 pos : SV_POSITION;
    float3 normal : NORMAL;
    float2 tex : TEXCOORD0;
    float4 worldPos : TEXCOORD1;
    float depth : TEXCOORD2;
};

PS_INPUT VS(VS_INPUT input)
{
    PS_INPUT output;
    output.pos = mul(float4(input.pos, 1), mWorldViewProj);
    output.normal = normalize(mul(input.normal, (float3x3)mWorld));
    output.tex = input.tex;
    output.worldPos = mul(float4(input.pos, 1), mWorld);
    output.depth = output.pos.z / output.pos.w;
    return output;
}

// Screen quads: RenderTargetQuad writes clip-space positions.
PS_INPUT VSQuad(VS_INPUT input)
{
    PS_INPUT output = (PS_INPUT)0;
    output.pos = float4(input.pos, 1);
    output.tex = input.tex;
    return output;
}

float4 Lit(PS_INPUT input, float shadow)
{
    float4 color = opacityTexture.Sample(linearSampler, input.tex);
    float diffuse = saturate(dot(input.normal, lightDirection)) * shadow;
    color.rgb *= kA * lightColorAmbient + kD * diffuse * lightColorDiffuse;
    return color;
}

float4 PSStandard(PS_INPUT input) : SV_Target
{
    return Lit(input, 1);
}

float4 PSShadow(PS_INPUT input) : SV_Target
{
    float4 light = mul(mul(input.worldPos, mLight), mProjLight);
    float2 uv = float2(light.x, -light.y) * 0.5 + 0.5;
    float lit = light.z - 0.005 > shadowMapTexture.Sample(linearSampler, uv).r ? 0.3 : 1;
    return Lit(input, doShadowMapping ? lit : 1);
}

// Depth as colour, for the shadow map and the motion blur.
float4 PSDepth(PS_INPUT input) : SV_Target
{
    return input.depth;
}

float4 PSDepthLight(PS_INPUT input) : SV_Target
{
    float4 light = mul(mul(input.worldPos, mLight), mProjLight);
    return light.z;
}

float4 PSTexture(PS_INPUT input) : SV_Target
{
    return opacityTexture.Sample(linearSampler, input.tex);
}

float4 PSHeat(PS_INPUT input) : SV_Target
{
    return opacityTexture.Sample(linearSampler, input.tex) * particleOpacity;
}

float4 PSFinalize(PS_INPUT input) : SV_Target
{
    float2 offset = doHeatHaze ? (heatHazeTexture.Sample(linearSampler, input.tex).rg - 0.5) * 0.02 : 0;
    return finalSceneTexture.Sample(linearSampler, input.tex + offset);
}

// Reprojects each pixel with last frame's view-projection and blurs along the difference.
float4 PSFinalizeMotionBlur(PS_INPUT input) : SV_Target
{
    float depth = motionBlurDepthTexture.Sample(linearSampler, input.tex).r;
    float4 current = float4(input.tex.x * 2 - 1, (1 - input.tex.y) * 2 - 1, depth, 1);
    float4 world = mul(current, mViewProjInverse);
    float4 previous = mul(world / world.w, mViewProjPrevious);
    float2 velocity = (current.xy - previous.xy / previous.w) * 0.5 * float2(1, -1) * timeInterpolation * 100;
    float4 color = 0;
    for (int i = 0; i < 8; i++)
        color += finalSceneTexture.Sample(linearSampler, input.tex - velocity * i / 8.0);
    return color / 8;
}

technique10 standard { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSStandard())); } }
technique10 shadow { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSShadow())); } }
technique10 depthLight { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSDepthLight())); } }
technique10 depth { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSDepth())); } }
technique10 skybox { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSTexture())); } }
technique10 heat { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSHeat())); } }
technique10 finalize { pass P0 { SetVertexShader(CompileShader(vs_4_0, VSQuad())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSFinalize())); } }
technique10 finalizeMotionBlur { pass P0 { SetVertexShader(CompileShader(vs_4_0, VSQuad())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSFinalizeMotionBlur())); } }
technique10 rendertarget { pass P0 { SetVertexShader(CompileShader(vs_4_0, VSQuad())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PSTexture())); } }
