using System;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;
using LogLevel = NLog.LogLevel;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Конвейер отложенного света, все три выхода в одном проходе вместо трёх независимых.
    /// </summary>
    internal sealed partial class VkDeferredLightPipeline: IDisposable
    {
        /// <summary>Выход прохода, передаётся в константе шейдера.</summary>
        [SmartAssembly.Attributes.DoNotObfuscateType]
        internal enum Output
        {
            /// <summary>Облучённость поверхности.</summary>
            Irradiance = 0,
            /// <summary>Направленная составляющая для отражения зеркалом экрана.</summary>
            Specular = 1,
            /// <summary>
            /// Shader mode 2, passed in the w component of LightPosMode like the other outputs.
            /// </summary>
            DebugIrradiance = 2,
            /// <summary>
            /// Все три выхода одновременно, каждый в свою цель привязки.
            /// </summary>
            Packed = 3
        }

        /// <summary>
        /// Field order and size must match the shader's push-constant block; Draw pushes sizeof
        /// this struct from offset 0 for both vertex and fragment stages.
        /// </summary>
        internal struct PushConstants
        {
            public OpenTK.Mathematics.Vector4 LightPosMode; // xyz = положение света, w = Output
            public OpenTK.Mathematics.Vector4 LightMultiplyUnits; // xyz = интенсивность, w = единиц сцены на единицу хранения
            /// <summary>
            /// Flags travel as floats, 1 for on and 0 for off, and the haze offset and slot base
            /// are whole numbers cast to float.
            /// </summary>
            public OpenTK.Mathematics.Vector4 Extra;                         // x = половинное разрешение, y = включить дымку, z = смещение дымки, w = база слотов света
            public OpenTK.Mathematics.Vector4 Eye;                           // xyz = глаз, w = ортографическая камера
        }
    }
}
