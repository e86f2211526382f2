/*
 * Defines enumerations nested in clsNextFastPackage that name package kinds, deployment targets,
 * metadata keys and executable machine types. They hold no logic. Each member's numeric value
 * comes from its position unless it is given explicitly, so inserting or reordering members shifts
 * the values of all later ones.
 */
using Newtonsoft.Json;
using Ionic.Zip;
using System.Security.Principal;
using System.Net.Http;
using System.Security.Permissions;

using Newtonsoft.Json.Linq;


using System.Net.Http.Headers;
using System.Web.UI;
using System.Drawing.Imaging;

namespace elements
{
    public partial class clsNextFastPackage
    {


        /// <summary>
        /// Backed by ushort so a two-byte machine code can be cast straight to this type. A code
        /// without a named member still casts and simply matches none of them. UNKNOWN is 0, the
        /// default of an unset field.
        /// </summary>
        public enum MachineType : ushort
        {
            IMAGE_FILE_MACHINE_UNKNOWN = 0,
            IMAGE_FILE_MACHINE_AM33 = 467,        // Matsushita AM33
            IMAGE_FILE_MACHINE_AMD64 = 34404,     // x64
            IMAGE_FILE_MACHINE_ARM = 448,         // ARM little endian
            IMAGE_FILE_MACHINE_EBC = 3772,        // EFI byte code
            IMAGE_FILE_MACHINE_I386 = 332,        // Intel 386 or later processors and compatible processors
            IMAGE_FILE_MACHINE_IA64 = 512,        // Intel Itanium processor family
            IMAGE_FILE_MACHINE_M32R = 36929,      // Mitsubishi M32R little endian
            IMAGE_FILE_MACHINE_MIPS16 = 614,      // MIPS16
            IMAGE_FILE_MACHINE_MIPSFPU = 870,     // MIPS with FPU
            IMAGE_FILE_MACHINE_MIPSFPU16 = 1126,  // MIPS16 with FPU
            IMAGE_FILE_MACHINE_POWERPC = 496,     // Power PC little endian
            IMAGE_FILE_MACHINE_POWERPCFP = 497,   // Power PC with floating point support
            IMAGE_FILE_MACHINE_R4000 = 358,       // MIPS little endian
            IMAGE_FILE_MACHINE_SH3 = 418,         // Hitachi SH3
            IMAGE_FILE_MACHINE_SH3DSP = 419,      // Hitachi SH3 DSP
            IMAGE_FILE_MACHINE_SH4 = 422,         // Hitachi SH4
            IMAGE_FILE_MACHINE_SH5 = 424,         // Hitachi SH5
            IMAGE_FILE_MACHINE_THUMB = 450,       // Thumb
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 361,   // MIPS little-endian WCE v2
        }




        /// <summary>
        /// The first member, nothing, is 0 and is therefore the default of an unassigned field of
        /// this type; the same holds for every other enum here that starts with nothing.
        /// </summary>
        public enum SelectedSubTypeEnum
        {
            nothing, windowsdriver, pedriver, psfx, 
            printerconfig, printerdriver, msitomsix, legacytomsix,
            msitoappv, legacytoappv, appvtomsix, office, 
            chromeextension, edgeextension, 
            msstore, msstorexp, winget, patching, patchuninstall,
            shortcut, uninstallsoftware, font, certificate, emptylegacy, macos, ppkg, 
            portable, wlan, vsix, macosportable, aiprompt, 
            applocker,appmasking}
        public enum SelectedTypeEnum { nothing, package, script, driver, convert, special }

        public enum TargetTypeEnum { nothing, legacy, appv, msi, silent, msix, msu, macos, portable, macosportable }


        /// <summary>
        /// Several names repeat those in SelectedSubTypeEnum, but the numbers differ, so a cast
        /// between the two does not keep the meaning: font is 6 here but 21 in SelectedSubTypeEnum.
        /// </summary>
        public enum  NextFastPackageTypeEnum
        {
            nothing, appv, basic, certificate, chromeextension, edgeextension, font, msi, 
            macos, msix, msu, office, patchuninstall, pedriver, psfx, script, shortcut, silent, 
            windowsdriver, ppkg, msstore, msstorexp, winget, wlan, vsix
        }

        /// <summary>
        /// Member names are lowercase, so ToString() gives the same text as the deploy.xml metadata
        /// elements, e.g. MetaDataType.productname becomes "productname".
        /// </summary>
        public enum MetaDataType
        {
            productname,productversion,manufacturer,productcode,releaseversion,languages,
            architecture,internalversion,maininstallfolderx86,
            maininstallfolderx64,maininstallexe,originalsoftwareid,hasuserdata
            ,rawshortcut,virtualmappingitem,rawprogid,rawcontextmenu,rawextension,rawverb,rawapplication,rawcapability
        }
    }
}
