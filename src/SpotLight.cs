/*
 * Binds one spot light to effect variables found by semantic name with the slot number appended,
 * and writes its starting values into the effect once, in the constructor.
 */
using System;
using System.Windows.Forms;
using SlimDX.Multimedia;
using SlimDX.XAudio2;
using SlimDX.Direct3D10;
using SlimDX;

namespace SoundJet {
    public class SpotLight {
        EffectVectorVariable svPosition;
        EffectVectorVariable svDirection;
        EffectVectorVariable svDiffuse;
        EffectVectorVariable svAmbient;
        EffectVectorVariable svSpecular;
        EffectScalarVariable svExponent;
        EffectScalarVariable svStopAngle;

        private Vector3 position;
        private Vector3 direction;

        /// <summary>
        /// Setting Position or Direction only stores the vector; nothing in this class passes a new
        /// value to the effect after construction.
        /// </summary>
        public Vector3 Position {
            get { return position; }
            set { position = value; }
        }

        public Vector3 Direction {
            get { return direction; }
            set { direction = value; }
        }

        public SpotLight(Device device, Effect effect, int slot) {
            // For slot 1 the names become SPOT_POSITION1, SPOT_DIRECTION1 and so on.
            svPosition = effect.GetVariableBySemantic("SPOT_POSITION" + slot).AsVector();
            svDirection = effect.GetVariableBySemantic("SPOT_DIRECTION" + slot).AsVector();
            svDiffuse = effect.GetVariableBySemantic("SPOT_DIFFUSECOLOR" + slot).AsVector();
            svAmbient = effect.GetVariableBySemantic("SPOT_AMBIENTCOLOR" + slot).AsVector();
            svSpecular = effect.GetVariableBySemantic("SPOT_SPECULARCOLOR" + slot).AsVector();

            svExponent = effect.GetVariableBySemantic("SPOT_EXPONENT" + slot).AsScalar();
            svStopAngle = effect.GetVariableBySemantic("SPOT_STOPANGLE" + slot).AsScalar();

            // The light starts at the origin pointing down negative Z.
            Position = new Vector3(0, 0.0f, 0);
            Direction = new Vector3(0f, 0f, -1f);

            svPosition.Set(Position);
            svDirection.Set(Direction);

            svDiffuse.Set(new Color4(1f, 0.2f, 0.2f, 0.2f));
            svAmbient.Set(new Color4(0f, 0f, 0f, 0f));
            svSpecular.Set(new Color4(1f, 0.0f, 0.0f, 0.0f));

            svExponent.Set(1.0f);
            // The stop angle is π/8 radians, 22.5 degrees.
            svStopAngle.Set((float)Math.PI / 8);
        }
    }
}
