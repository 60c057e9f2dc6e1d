/*
 * Gates classes on module licenses. A class carries one or more ModuleRequireLicense attributes,
 * each naming a module and a license type. The static HasLicense helpers check those against
 * S4MLicense.Instance.CheckModule, and only ModuleState.Licensed counts as a pass.
 * NotLicensedException gives callers a message naming the module description and the license type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;

namespace cytevio.license
{
    public class NotLicensedException : ApplicationException
    {
        public NotLicensedException(string desc,LicenseType type)
            :base("Module of type "+desc+" is not licensed for: "+ type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleRequireLicenseAttribute : Attribute
    {
        public ModuleRequireLicenseAttribute(ModuleType module, LicenseType type)
        {
            this.Module = module;
            this.LicenseType = type;
        }

        public ModuleType Module { get; private set; }
        public LicenseType LicenseType { get; private set; }

        public static bool HasLicense(ModuleType type, LicenseType licenseType)
        {
            var state = cytevio.license.S4MLicense.Instance.CheckModule(type, licenseType);
            if (state == cytevio.license.ModuleState.Licensed) return true;
            return false;
        }

        /// <summary>
        /// Attributes whose LicenseType differs from the requested one are ignored, and the first
        /// matching module that is not Licensed returns false. A null type returns false, while a
        /// type with no matching attribute returns true.
        /// </summary>
        public static bool HasLicense(Type type, LicenseType licenseType)
        {
            if (type == null) return false;
            var atts = type.GetCustomAttributes(typeof(ModuleRequireLicenseAttribute), false);
            foreach (ModuleRequireLicenseAttribute att in atts)
            {
                if(att.LicenseType==licenseType)
                {
                    var state = cytevio.license.S4MLicense.Instance.CheckModule(att.Module, licenseType);
                    if (state != cytevio.license.ModuleState.Licensed) return false;
                }
            }
            return true;
        }


        /// <summary>
        /// A null obj throws NullReferenceException from GetType.
        /// </summary>
        public static bool HasLicense(object obj, LicenseType licenseType)
        {
            return HasLicense(obj.GetType(), licenseType);
        }

    }

}
