/*
 * Key path, value name and string value handed to RegistryCache as one argument.
 */
namespace IXVEVO.SmartHealth.Cache
{
    class RegistryObject
    {
        public string KeyName;
        public string ValueName;
        public string Value;
    }
}
