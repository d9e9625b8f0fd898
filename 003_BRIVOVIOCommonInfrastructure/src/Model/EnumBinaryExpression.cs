namespace BRIVOVIO.Common.Model
{
    /// <summary>
    /// How a criteria property compares with its column (see BinaryExpressionAttribute).
    /// </summary>
    public enum EnumBinaryExpression
    {
        /// <summary>等于</summary>
        Equal,
        /// <summary>模糊查询</summary>
        Contains,
        /// <summary>大于</summary>
        GreaterThan,
        /// <summary>大于等于</summary>
        GreaterThanOrEqual,
        /// <summary>小于</summary>
        LessThan,
        /// <summary>小于等于</summary>
        LessThanOrEqual,
        /// <summary>小于,上一天(继续加一天)</summary>
        LessThanAdd,
    }
}
