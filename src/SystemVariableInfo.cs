using System;

namespace CaoProvGoogleCloudIoTCore
{
    /// <summary>
    /// Key of a system variable: the parent object type and the name, which is compared without regard to case.
    /// </summary>
    public class SystemVariableInfo
    {
        public ParentObjectType ParentObject { get; private set; }
        public string Name { get; private set; }

        public SystemVariableInfo(ParentObjectType parentObject, string name)
        {
            ParentObject = parentObject;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            SystemVariableInfo other = obj as SystemVariableInfo;
            return other != null && other.GetType() == GetType() && other.ParentObject == ParentObject && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ParentObject.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
