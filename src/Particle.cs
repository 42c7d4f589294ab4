/*
 * Animates one particle on a repeating 2000 ms cycle: Update ages it, and on each new cycle
 * SetTargetOffsets draws fresh random targets, from which Update rebuilds the world matrix and
 * opacity.
 */
using System;
using SlimDX;
using SlimDX.Direct3D10;

namespace SoundJet
{
    public class Particle
    {
        private const float MAX_AGE = 2000.0f;
        public float age;

        public Matrix mWorld = Matrix.Identity;
        public float opacity = 1.0f;
        
        private float xTargetOffset;
        private float yTargetOffset;
        private float zTargetOffset;
        private float rotationCount;
        private float targetScale;
        private float initialScale = 0.5f;

        private Random random;

        /// <summary>
        /// Constructor for Particle
        /// </summary>
        /// <param name="seed"></param>
        public Particle(int seed)
        {
            // A fixed seed makes each particle's sequence of targets repeatable.
            random = new Random(seed);
            SetTargetOffsets();
        }

        /// <summary>
        /// Updates the position of the particle
        /// </summary>
        /// <param name="timePast">Time since the last cycle in milliseconds</param>
        public void Update(int timePast)
        {
            this.age += timePast;
            if (this.age > MAX_AGE)
            {
                // Any time beyond MAX_AGE is dropped, so the cycle restarts exactly at zero.
                this.age = 0.0f;
                SetTargetOffsets();
            }

            // At age 1000, rElapsed is 0.5 and sElapsed 0.25, giving opacity 0.75, a rise of 0.75
            // and x at 0.45 times xTargetOffset.
            float rElapsed = this.age / MAX_AGE;
            float sElapsed = rElapsed * rElapsed;
            float s = this.initialScale + rElapsed * this.targetScale;
            float yOffset = sElapsed * 3.0f;
            float x = (sElapsed+0.2f) * xTargetOffset;
            float y = (sElapsed+0.2f) * yTargetOffset;
            float z = (float)Math.Sqrt(rElapsed) * -zTargetOffset;

            float r = rElapsed * rotationCount;

            // Rotation, then scaling, then translation, so the particle spins and grows about its
            // own centre before it moves.
            mWorld = Matrix.RotationZ(r);
            mWorld = mWorld * Matrix.Scaling(s, s, s);
            mWorld = mWorld * Matrix.Translation(x, y + yOffset, z);

            opacity = 1.0f - sElapsed;
        }

        private void SetTargetOffsets()
        {
            xTargetOffset = (float)this.random.NextDouble() * 10 - 5.0f;
            yTargetOffset = (float)this.random.NextDouble() * 5 - 2.5f;
            zTargetOffset = (float)this.random.NextDouble() * 15 + 5.0f;
            // Rotation in radians spans -50 to 50 over a cycle; targetScale in -1 to 1 puts the
            // final scale between -0.5 and 1.5.
            rotationCount = (float)this.random.NextDouble() * 100 - 50;
            targetScale = (float)random.NextDouble() * 2 - 1;
        }
    }
}
