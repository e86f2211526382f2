/*
 * Declares the AppMasking package type without adding any members, so all of its behavior comes
 * unchanged from clsNextFastPackage.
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
    public class clsNextFastPackageAppMasking : clsNextFastPackage
    {
       
    }
}
