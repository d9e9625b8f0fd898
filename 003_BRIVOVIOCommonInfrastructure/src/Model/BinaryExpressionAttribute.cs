using System;

namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// Marks how a criteria property compares with its column; without it the comparison is Equal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BinaryExpressionAttribute : Attribute
    {
        public BinaryExpressionAttribute(EnumBinaryExpression enumBinaryExp)
        {
            EnumBinaryExp = enumBinaryExp;
        }

        public EnumBinaryExpression EnumBinaryExp { get; set; }
    }
}
