/*
 * Supplies a XAML markup value that is the array of an enum type's values, for use as an items
 * source. The type is checked when it is set, so a non-enum type fails at assignment rather than
 * at ProvideValue. A nullable enum type gets an array with one extra slot in front.
 */
using System;
using System.Windows.Markup;

namespace DalveTra.WpfCore.BindingHelper
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        private Type _enumType;
        public Type EnumType
        {
            get { return this._enumType; }
            set
            {
                if (value != this._enumType)
                {
                    if (null != value)
                    {
                        // Nullable<E> is unwrapped so that a nullable enum passes the check; null
                        // is accepted here and only rejected by ProvideValue.
                        var enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }
                    this._enumType = value;
                }
            }
        }

        public EnumBindingSourceExtension() { }

        public EnumBindingSourceExtension(Type enumType) => this.EnumType = enumType;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == this._enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            var actualEnumType = Nullable.GetUnderlyingType(this._enumType) ?? this._enumType;
            var enumValues = Enum.GetValues(actualEnumType);

            if (actualEnumType == this._enumType)
                return enumValues;

            // The array's element type is the underlying enum, so slot 0 holds the enum's zero
            // value and the real values start at index 1. Example: three members give a length-4
            // array.
            var tempArray = Array.CreateInstance(actualEnumType, enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }
    }
}
