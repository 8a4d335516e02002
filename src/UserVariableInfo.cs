namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// Key of a user variable: the parent object type and the name, compared as SystemVariableInfo
    /// compares them; a user key never equals a system key.
    /// </summary>
    public class UserVariableInfo : SystemVariableInfo
    {
        public UserVariableInfo(ParentObjectType parentObject, string name) : base(parentObject, name)
        {
        }
    }
}
