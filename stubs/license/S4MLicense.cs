// STAND-IN for the licence service behind S4MLicense, which can't be had here.
// It answers "not licensed" to every check, always; no key, setting or file turns it on.
namespace cytevio.license
{
    public enum LicenseType
    {
    }

    public enum ModuleType
    {
    }

    public enum ModuleState
    {
        NotLicensed,
        Licensed
    }

    public class S4MLicense
    {
        public static readonly S4MLicense Instance = new S4MLicense();

        private S4MLicense()
        {
        }

        public ModuleState CheckModule(ModuleType module, LicenseType type)
        {
            return ModuleState.NotLicensed;
        }
    }
}
