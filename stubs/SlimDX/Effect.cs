// Stand-in for SlimDX's Direct3D 10 effect: it compiles nothing. FromFile reads the .fx file for
// its global variables (name, semantic) and techniques with their passes; variables keep the last
// value set, and EffectPass.Apply tells the device which technique the next draws use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SlimDX.Direct3D10
{
    [Flags] public enum ShaderFlags { None = 0 }
    [Flags] public enum EffectFlags { None = 0 }
    public class EffectPool { }
    public interface Include { }

    public class Effect : ComObject
    {
        private static readonly Regex Declaration = new Regex(@"^(?:(?:uniform|shared|static|const)\s+)*(\w+)\s+(\w+)\s*(?:\[[^\]]*\])?\s*(?::\s*(\w+))?");
        private static readonly Regex Technique = new Regex(@"^technique10\s+(\w+)$");
        private static readonly Regex Pass = new Regex(@"\bpass\s+(\w+)");

        private readonly List<EffectVariable> variables = new List<EffectVariable>();
        private readonly List<EffectTechnique> techniques = new List<EffectTechnique>();
        public Device Device { get; private set; }

        public static Effect FromFile(Device device, string fileName, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags, EffectPool pool, Include include)
        {
            // Nothing is compiled, and profile, flags, pool and include are ignored, so shader
            // errors that the real compiler reports go unnoticed.
            string source = Regex.Replace(File.ReadAllText(fileName), @"//[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline);
            Effect effect = new Effect { Device = device };
            int depth = 0, start = 0, bodyStart = 0;
            string header = null;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '{' && depth++ == 0)
                {
                    header = source.Substring(start, i - start).Trim();
                    bodyStart = i + 1;
                }
                else if (c == '}' && --depth == 0)
                {
                    // Members of a cbuffer block lie inside braces and are never declared, while
                    // the block's own header becomes a variable named after the block; a compiled
                    // effect lists cbuffer members as globals.
                    Match technique = Technique.Match(header);
                    if (technique.Success)
                        effect.techniques.Add(new EffectTechnique(effect, technique.Groups[1].Value,
                            Pass.Matches(source.Substring(bodyStart, i - bodyStart)).Cast<Match>().Select(m => m.Groups[1].Value)));
                    else if (!header.Contains("(") && !header.StartsWith("struct"))
                        effect.Declare(header);
                    start = i + 1;
                }
                else if (c == ';' && depth == 0)
                {
                    effect.Declare(source.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return effect;
        }

        private void Declare(string statement)
        {
            Match m = Declaration.Match(statement);
            if (m.Success)
                variables.Add(new EffectVariable(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null));
        }

        private static T Find<T>(IEnumerable<T> items, Func<T, bool> match, string what)
        {
            foreach (T item in items)
                if (match(item)) return item;
            // Throws for a missing name or semantic, whereas Direct3D 10 returns an invalid
            // variable or technique whose IsValid is false.
            throw new ArgumentException("The effect has no " + what + ".");
        }

        public EffectVariable GetVariableByName(string name)
        {
            return Find(variables, v => v.Name == name, "variable named " + name);
        }

        public EffectVariable GetVariableBySemantic(string semantic)
        {
            return Find(variables, v => string.Equals(v.Semantic, semantic, StringComparison.OrdinalIgnoreCase), "variable with semantic " + semantic);
        }

        public EffectTechnique GetTechniqueByName(string name)
        {
            return Find(techniques, t => t.Name == name, "technique named " + name);
        }
    }

    public class EffectTechnique
    {
        private readonly List<EffectPass> passes;
        public string Name { get; private set; }
        public Effect Effect { get; private set; }

        internal EffectTechnique(Effect effect, string name, IEnumerable<string> passNames)
        {
            Effect = effect;
            Name = name;
            passes = passNames.Select(p => new EffectPass(this, p)).ToList();
        }

        public EffectPass GetPassByIndex(int index)
        {
            // Throws where Direct3D 10 returns an invalid pass.
            if (index < 0 || index >= passes.Count)
                throw new ArgumentOutOfRangeException("index", "Technique " + Name + " has no pass " + index + ".");
            return passes[index];
        }
    }

    public struct EffectPassDescription
    {
        public string Name;
        public ShaderSignature Signature;
    }

    public class EffectPass
    {
        public EffectTechnique Technique { get; private set; }
        public EffectPassDescription Description { get; private set; }

        internal EffectPass(EffectTechnique technique, string name)
        {
            Technique = technique;
            Description = new EffectPassDescription { Name = name, Signature = new ShaderSignature() };
        }

        /// <summary>
        /// Only records the pass for draw counting; no shaders or states are bound.
        /// </summary>
        public void Apply() { Technique.Effect.Device.AppliedPass = this; }
    }

    /// <summary>An effect variable; the As* views share its value.</summary>
    public class EffectVariable
    {
        private readonly EffectVariable root;
        private object value;
        public string TypeName { get; private set; }
        public string Name { get; private set; }
        public string Semantic { get; private set; }
        /// <summary>The last value set through any view.</summary>
        public object Value { get { return root.value; } protected set { root.value = value; } }

        internal EffectVariable(string typeName, string name, string semantic)
        {
            root = this;
            TypeName = typeName; Name = name; Semantic = semantic;
        }

        protected EffectVariable(EffectVariable variable) : this(variable.TypeName, variable.Name, variable.Semantic)
        {
            root = variable.root;
        }

        /// <summary>
        /// Any view can be taken of any variable and will store any value, whereas Direct3D 10
        /// returns an invalid view when the types differ.
        /// </summary>
        public EffectMatrixVariable AsMatrix() { return new EffectMatrixVariable(this); }
        public EffectVectorVariable AsVector() { return new EffectVectorVariable(this); }
        public EffectScalarVariable AsScalar() { return new EffectScalarVariable(this); }
        public EffectResourceVariable AsResource() { return new EffectResourceVariable(this); }
    }

    public class EffectMatrixVariable : EffectVariable
    {
        internal EffectMatrixVariable(EffectVariable variable) : base(variable) { }
        public void SetMatrix(Matrix matrix) { Value = matrix; }
    }

    public class EffectVectorVariable : EffectVariable
    {
        internal EffectVectorVariable(EffectVariable variable) : base(variable) { }
        public void Set(Vector3 value) { Value = value; }
        public void Set(Vector4 value) { Value = value; }
        public void Set(Color4 value) { Value = value; }
    }

    public class EffectScalarVariable : EffectVariable
    {
        internal EffectScalarVariable(EffectVariable variable) : base(variable) { }
        public void Set(float value) { Value = value; }
        public void Set(bool value) { Value = value; }
    }

    public class EffectResourceVariable : EffectVariable
    {
        internal EffectResourceVariable(EffectVariable variable) : base(variable) { }
        public void SetResource(ShaderResourceView view) { Value = view; }
    }
}
