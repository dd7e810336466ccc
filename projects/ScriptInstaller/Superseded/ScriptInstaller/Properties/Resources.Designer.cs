namespace GarviTor.ScriptInstaller.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GarviTor.ScriptInstaller.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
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

        internal static byte[] Velreren_Advanced_SLAM
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_Advanced_SLAM", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_filterBuilder_module
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_filterBuilder_module", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_defaultFilter_module
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_defaultFilter_module", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_Process_SLAM
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_Process_SLAM", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_Reflective_Target_Georeferencing
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_Reflective_Target_Georeferencing", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_rosbagtodgs_module
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_rosbagtodgs_module", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Velreren_runSLAM_module
        {
            get
            {
                object obj = ResourceManager.GetObject("Velreren_runSLAM_module", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
