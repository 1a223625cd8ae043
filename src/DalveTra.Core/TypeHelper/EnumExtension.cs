using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace DalveTra.Core.TypeHelper
{
    public static class EnumExtension
    {
        /// <summary>
        /// Use this on an enum value: string foo = MyEnum.Foo.GetDescription();
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            // Falls back to ToString() when the value has no DescriptionAttribute, or when it has
            // no matching member, as with combined flags or undefined values.
            var enumValueMemberInfo = value.GetType().GetMember(value.ToString()).FirstOrDefault();
            return enumValueMemberInfo?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
