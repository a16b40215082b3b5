/*
 * Static fields give the whole process one shared slot per shader program, plus a shared NLog
 * logger. The fields start null and nothing in this class assigns them, so each must be set
 * elsewhere before it is read. Reassigning one changes it for every reader at once.
 */
using TorveRia.Common;
using TorveRia.Common.Interfaces.Graphics;
using NLog;

namespace ValdeZa
{
    public static class ShaderNameRegistry
    {
        /// <summary>
        /// These are plain mutable statics with no locking; a reader on another thread sees an
        /// assignment only under whatever ordering the callers provide.
        /// </summary>
        public static IShaderProgram ShaderColor;
        public static IShaderProgram ShaderAddColor;
        public static IShaderProgram ShaderMult;
        public static IShaderProgram ShaderFallow;
        public static IShaderProgram ShaderParticlesDraw;
        public static IShaderProgram ShaderParticlesDrawEq;
        public static IShaderProgram ShaderParticlesDrawLines;
        public static IShaderProgram ShaderRenderObjects;
        public static IShaderProgram ShaderRenderCone;
        public static IShaderProgram ShaderRenderPrism;
        public static IShaderProgram ShaderRenderObjectsWireframe;
        public static IShaderProgram ShaderLinesDummy;
        public static IShaderProgram ShaderRenderLightMesh;
        public static IShaderProgram ShaderRenderLightMesh2;
        public static IShaderProgram ShaderGaussianBlur;
        public static IShaderProgram ShaderBloomBlur;
        public static IShaderProgram ShaderFlipY;
        public static IShaderProgram ShaderRenderSelectedLightMesh2;
        public static IShaderProgram LineShader2D;
        public static IShaderProgram LineShader3D;
        public static IShaderProgram FillShader2D;
        public static IShaderProgram DiamondShader;
        public static IShaderProgram ShaderSceneGrid;
        public static IShaderProgram ShaderVoroni;
        public static IShaderProgram ShaderSnow;
        public static IShaderProgram ShaderPsychoCircle;
        public static IShaderProgram ShaderGypnose;
        public static IShaderProgram ShaderBeatColor;
        public static IShaderProgram ShaderGypnose2;
        public static IShaderProgram ShaderGradient;
        public static IShaderProgram ShaderColorScroll;
        public static IShaderProgram ShaderLines2;
        public static IShaderProgram ShaderLightsaber;
        public static IShaderProgram ShaderEqLines;
        public static IShaderProgram ShaderHell;
        public static IShaderProgram ShaderPlasma;
        public static IShaderProgram ShaderHex;
        public static IShaderProgram ShaderSpace;
        public static IShaderProgram ShaderClouds;
        public static IShaderProgram ShaderBubles;
        public static IShaderProgram ShaderSquare;
        public static IShaderProgram ShaderAtom;
        public static IShaderProgram ShaderAtom3D;
        public static IShaderProgram ShaderDiscoTube;
        public static IShaderProgram ShaderTileZoom;
        public static IShaderProgram ShaderBlendingShadersRectangle;
        public static IShaderProgram ShaderBlendingShadersRectangleFinal;
        public static IShaderProgram ShaderMappingChannelsDisplay;
        public static IShaderProgram ShaderRenderQuadTexture;
        public static IShaderProgram ShaderRenderFixturesPatch;
        public static IShaderProgram ShaderRenderFixturesPatchNormal;
        public static IShaderProgram ShaderRenderLinesMesh;


        /// <summary>
        /// GetCurrentClassLogger names the logger after the enclosing class, so messages written
        /// through it carry this class's name whichever code logs them.
        /// </summary>
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
