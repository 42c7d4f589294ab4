/*
 * Draws one terrain mesh twice per frame, the second copy mirrored in z, as two tiles that move
 * forward along z as the viewer advances. Setting ViewPos picks from the viewer's z which tile to
 * move, and Render draws each tile with its own translation. Until ViewPos is first set, both
 * tiles stay at the origin.
 */
using SlimDX;
using SlimDX.Direct3D10;
using System;

namespace SoundJet
{
    class Terrain : SimpleModelMesh
    {
        protected Matrix m1stPlane = Matrix.Identity;
        protected Matrix m2ndPlane = Matrix.Identity;
        protected Vector3 viewPos;
        public Vector3 ViewPos
        {
            get { return this.viewPos; }
            set
            {
                this.viewPos = value;

                // z is negated and truncated to int before integer division, so with dimensions.Z
                // = 100 and viewPos.Z = -250 the index is 2; a depth under one unit truncates to 0
                // and throws DivideByZeroException.
                int planeIndex = (int)-viewPos.Z / (int)dimensions.Z;

                if (planeIndex % 2 != 0)
                {
                    // Odd indices move the first tile and even ones the second, each one tile past
                    // the index: index 1 puts the first at z = 200, index 2 the second at z = 300.
                    this.m1stPlane = Matrix.Translation(0, 0, (planeIndex * dimensions.Z) + dimensions.Z);
                }
                else
                {
                    this.m2ndPlane = Matrix.Translation(0, 0, (planeIndex * dimensions.Z) + dimensions.Z);
                }
            }
        }

        public Terrain(Device device, Effect effect, string uri) : base(device, effect, uri)
        {
            Console.WriteLine(this.dimensions);
            // Appended after the x-mirror: the mesh drops 4 units, then y is scaled by 0.6, so a
            // vertex at y = 0 lands at -2.4.
            this.mInitial *= Matrix.Translation(0, -4, 0) * Matrix.Scaling(1, 0.6f, 1);
        }

        /// <summary>
        /// Also reached from the two-argument Render inherited from SimpleModelMesh.
        /// </summary>
        public override void Render(Matrix mView, Matrix mProj, string technique)
        {
            this.RenderPreparation(technique);

            // set matrices and textures
            this.svWorldViewProjection.SetMatrix(mInitial * mWorld * m1stPlane * mView * mProj);
            this.svWorldView.SetMatrix(mInitial * mWorld * m1stPlane * mView);
            this.svWorld.SetMatrix(mInitial * mWorld * m1stPlane);

            this.svOpacityTexture.SetResource(this.opacityTextureView);
            this.svNormalTexture.SetResource(this.normalTextureView);
            this.svSpecularTexture.SetResource(this.specularTextureView);

            // apply pass and draw mesh
            this.effectPass.Apply();
            this.device.DrawIndexed(this.numIndices, 0, 0);

            // select RSState
            this.device.Rasterizer.State = MainWindow.doWireframe ? this.wireframe : this.cullBack;

            Matrix mZFlip = Matrix.Identity;
            // M33 = -1 mirrors the mesh along z in model space before any other transform.
            mZFlip.M33 = -1;

            this.svWorldViewProjection.SetMatrix(mZFlip * mInitial * mWorld * m2ndPlane * mView * mProj);
            this.svWorldView.SetMatrix(mZFlip * mInitial * mWorld * m2ndPlane * mView);
            this.svWorld.SetMatrix(mZFlip * mInitial * mWorld * m2ndPlane);
            this.effectPass.Apply();

            this.device.DrawIndexed(this.numIndices, 0, 0);

            // select RSState
            this.device.Rasterizer.State = MainWindow.doWireframe ? this.wireframe : this.cullFront;
        }
    }
}
