using System;
using System.Reflection;

namespace Z.Expressions.Compiler.Shared
{

    /// <summary>Represents the zed parameter info.</summary>
    /// <seealso cref="ParameterInfo" />
    public class ZedParameterInfo : ParameterInfo
    {
        /// <summary>The parameter type.</summary>
        public Type _ParameterType;
        /// <summary>Gets the name.</summary>
        public String _Name;
        /// <summary>The default value.</summary>
        public Object _DefaultValue;

        /// <summary>Initializes a new instance of the ZedParameterInfo class.</summary>
        /// <param name="parameterType">Type of the parameter.</param>
        /// <param name="name">The name.</param>
        public ZedParameterInfo(Type parameterType, String name)
        {
            this._ParameterType = parameterType;
            this._Name = name;
        }

        /// <summary>Sets the default value.</summary>
        /// <param name="defaultValue">The default value.</param>
        public void SetDefaultValue(Object defaultValue)
        {
            // Setting the Optional and HasDefault flags makes reflection-based binding treat this
            // parameter as one that can be omitted. Without calling this method, DefaultValue
            // stays null and neither flag is set.
            this._DefaultValue = defaultValue;
            this.AttrsImpl |= ParameterAttributes.Optional;
            this.AttrsImpl |= ParameterAttributes.HasDefault;
        }

        public override Type ParameterType
        {
            get { return this._ParameterType; }
        }

        public override String Name
        {
            get { return this._Name; }
        }

        public override Object DefaultValue
        {
            get { return this._DefaultValue; }
        }

        /// <summary>
        /// This returns the same object as DefaultValue, because the value is held directly and not
        /// read from metadata.
        /// </summary>
        public override Object RawDefaultValue
        {
            get { return this._DefaultValue; }
        }
    }
}
