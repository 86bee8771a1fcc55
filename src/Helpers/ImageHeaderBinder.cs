using DeviceIOControlLib.Objects.Disk;
using SSDMigrationTool.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SSDMigrationTool.Helpers
{
    /// <summary>
    /// Lets a header file (X_partition.img) build only the types an ImageHeader holds: the Models,
    /// the disk layout structs, Guid, and lists and arrays of them. Any other type in the file
    /// throws SerializationException before it is built.
    /// </summary>
    public class ImageHeaderBinder : SerializationBinder
    {
        #region Field
        private static readonly Assembly[] assemblies = { typeof(ImageHeader).Assembly, typeof(DRIVE_LAYOUT_INFORMATION_EX).Assembly, typeof(Guid).Assembly };
        #endregion

        #region Methods
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Assemblies are matched by simple name, so only these three are ever looked in.
            Type type = Type.GetType(typeName + ", " + assemblyName,
                name => assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name.Name),
                (assembly, name, ignoreCase) => assembly?.GetType(name, false, ignoreCase), false);
            if (type == null || !IsHeaderType(type))
                throw new SerializationException("Not a type of an image header: " + typeName);
            return type;
        }

        private static bool IsHeaderType(Type type)
        {
            if (type.IsArray)
                return IsHeaderType(type.GetElementType());
            if (type.IsGenericType)
                return type.GetGenericTypeDefinition() == typeof(List<>) && IsHeaderType(type.GetGenericArguments()[0]);
            return type == typeof(Guid) || type.IsPrimitive || type == typeof(string)
                || type.Namespace == typeof(ImageHeader).Namespace
                || (type.Namespace ?? "").StartsWith("DeviceIOControlLib.Objects");
        }
        #endregion
    }
}
