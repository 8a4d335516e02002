/*
 * Gives the kinds of parent object, from controller to file, the fixed integers 0 through 4.
 */
using System.Threading.Tasks;
using ORiN2.ManagedCaoProvBase;

namespace CaoProvGoogleCloudIoTCore
{
    public enum ParentObjectType : int
    {
        Controller = 0,
        Task = 1,
        Robot = 2,
        Extension = 3,
        File = 4,
    }
}
