/*
 * Defines a package kind whose only own member is UninstallKey: a braced uppercase GUID per
 * instance, regenerated by the getter when set to an empty string, with all else inherited.
 */
using WelraNex;
using System;

namespace elements
{
    public class clsNextFastPackageSilent : clsNextFastPackage
    {
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        public override string UninstallKey
        {
            get
            {
                if (csUninstallKey == "")
                {
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }

       

    }
}
