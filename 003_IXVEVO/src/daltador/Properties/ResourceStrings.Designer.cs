namespace daltador.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class ResourceStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal ResourceStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("daltador.Properties.ResourceStrings", typeof(ResourceStrings).Assembly);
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

        internal static string RunInteractiveConfirmDialogHeader
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveConfirmDialogHeader", resourceCulture);
            }
        }

        internal static string RunInteractiveConsentMessage
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveConsentMessage", resourceCulture);
            }
        }

        internal static string RunInteractiveDialogHeader
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveDialogHeader", resourceCulture);
            }
        }

        internal static string RunInteractiveErrorMessage
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveErrorMessage", resourceCulture);
            }
        }

        internal static string RunInteractiveInstallCancelBtn
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveInstallCancelBtn", resourceCulture);
            }
        }

        internal static string RunInteractiveInstallInstallBtn
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveInstallInstallBtn", resourceCulture);
            }
        }

        internal static string RunInteractiveInstallMessage
        {
            get
            {
                return ResourceManager.GetString("RunInteractiveInstallMessage", resourceCulture);
            }
        }
    }
}
