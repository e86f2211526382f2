/*
 * Declares a clsNextDeployment subclass whose only member is an empty constructor.
 */
using System.IO.Compression;

namespace elements
{
    public class clsNextDeploymentIntuneMacOS : clsNextDeployment
    {
        public clsNextDeploymentIntuneMacOS()
        {
        }
    }
}
