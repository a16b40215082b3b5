namespace TorveRia.Common.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TorveRia.Common.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }

                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }

            set
            {
                resourceCulture = value;
            }
        }

        public static string BlendModes_Add
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Add", resourceCulture);
            }
        }

        public static string BlendModes_AlphaMask
        {
            get
            {
                return ResourceManager.GetString("BlendModes_AlphaMask", resourceCulture);
            }
        }

        public static string BlendModes_AlphaMaskInv
        {
            get
            {
                return ResourceManager.GetString("BlendModes_AlphaMaskInv", resourceCulture);
            }
        }

        public static string BlendModes_Color
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Color", resourceCulture);
            }
        }

        public static string BlendModes_ColorBurn
        {
            get
            {
                return ResourceManager.GetString("BlendModes_ColorBurn", resourceCulture);
            }
        }

        public static string BlendModes_ColorDodge
        {
            get
            {
                return ResourceManager.GetString("BlendModes_ColorDodge", resourceCulture);
            }
        }

        public static string BlendModes_Darken
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Darken", resourceCulture);
            }
        }

        public static string BlendModes_DarkerColor
        {
            get
            {
                return ResourceManager.GetString("BlendModes_DarkerColor", resourceCulture);
            }
        }

        public static string BlendModes_Difference
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Difference", resourceCulture);
            }
        }

        public static string BlendModes_Dissolve
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Dissolve", resourceCulture);
            }
        }

        public static string BlendModes_Divide
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Divide", resourceCulture);
            }
        }

        public static string BlendModes_Exclusion
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Exclusion", resourceCulture);
            }
        }

        public static string BlendModes_HardLight
        {
            get
            {
                return ResourceManager.GetString("BlendModes_HardLight", resourceCulture);
            }
        }

        public static string BlendModes_HardMix
        {
            get
            {
                return ResourceManager.GetString("BlendModes_HardMix", resourceCulture);
            }
        }

        public static string BlendModes_Hue
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Hue", resourceCulture);
            }
        }

        public static string BlendModes_Lighten
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Lighten", resourceCulture);
            }
        }

        public static string BlendModes_LighterColor
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LighterColor", resourceCulture);
            }
        }

        public static string BlendModes_LinearBurn
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LinearBurn", resourceCulture);
            }
        }

        public static string BlendModes_LinearDodge
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LinearDodge", resourceCulture);
            }
        }

        public static string BlendModes_LinearLight
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LinearLight", resourceCulture);
            }
        }

        public static string BlendModes_LumaMask
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LumaMask", resourceCulture);
            }
        }

        public static string BlendModes_LumaMaskInv
        {
            get
            {
                return ResourceManager.GetString("BlendModes_LumaMaskInv", resourceCulture);
            }
        }

        public static string BlendModes_Luminosity
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Luminosity", resourceCulture);
            }
        }

        public static string BlendModes_Multiply
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Multiply", resourceCulture);
            }
        }

        public static string BlendModes_Normal
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Normal", resourceCulture);
            }
        }

        public static string BlendModes_Overlay
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Overlay", resourceCulture);
            }
        }

        public static string BlendModes_PinLight
        {
            get
            {
                return ResourceManager.GetString("BlendModes_PinLight", resourceCulture);
            }
        }

        public static string BlendModes_Saturation
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Saturation", resourceCulture);
            }
        }

        public static string BlendModes_Screen
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Screen", resourceCulture);
            }
        }

        public static string BlendModes_SoftLight
        {
            get
            {
                return ResourceManager.GetString("BlendModes_SoftLight", resourceCulture);
            }
        }

        public static string BlendModes_Subtract
        {
            get
            {
                return ResourceManager.GetString("BlendModes_Subtract", resourceCulture);
            }
        }

        public static string BlendModes_VividLight
        {
            get
            {
                return ResourceManager.GetString("BlendModes_VividLight", resourceCulture);
            }
        }

        public static string Resample_Automatic
        {
            get
            {
                return ResourceManager.GetString("Resample_Automatic", resourceCulture);
            }
        }

        public static string Resample_NearestNeighborHardEdges
        {
            get
            {
                return ResourceManager.GetString("Resample_NearestNeighborHardEdges", resourceCulture);
            }
        }

        public static string Sunrise
        {
            get
            {
                return ResourceManager.GetString("Sunrise", resourceCulture);
            }
        }

        public static string Sunset
        {
            get
            {
                return ResourceManager.GetString("Sunset", resourceCulture);
            }
        }

        public static string Time
        {
            get
            {
                return ResourceManager.GetString("Time", resourceCulture);
            }
        }

        public static string WhiteChannelMode_AverageRgb
        {
            get
            {
                return ResourceManager.GetString("WhiteChannelMode_AverageRgb", resourceCulture);
            }
        }

        public static string WhiteChannelMode_Direct
        {
            get
            {
                return ResourceManager.GetString("WhiteChannelMode_Direct", resourceCulture);
            }
        }

        public static string WhiteChannelMode_MinRgb
        {
            get
            {
                return ResourceManager.GetString("WhiteChannelMode_MinRgb", resourceCulture);
            }
        }

        public static string WhiteChannelMode_None
        {
            get
            {
                return ResourceManager.GetString("WhiteChannelMode_None", resourceCulture);
            }
        }
    }
}
