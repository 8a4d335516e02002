using ORiN2.ManagedCaoProvBase;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// This provider has no file objects; the class exists for the parent type checks in CaoManagedProvVariable.
    /// </summary>
    public class CaoManagedProvFile : CaoManagedProvBase
    {
    }
}
