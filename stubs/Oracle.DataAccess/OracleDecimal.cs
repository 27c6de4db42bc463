// Stand-in for Oracle's OracleDecimal (Oracle.DataAccess.Types): a number that may be NULL.
using System;
using System.Globalization;

namespace Oracle.DataAccess.Types
{
  /// <summary>
  /// Unlike Oracle's OracleDecimal, this stub offers only Null, a decimal constructor, IsNull and
  /// ToString: it has no Value property, arithmetic, comparison or conversions.
  /// </summary>
  public struct OracleDecimal
  {
    public static readonly OracleDecimal Null = new OracleDecimal();

    private readonly decimal mValue;
    private readonly bool mHasValue;

    public OracleDecimal(decimal aValue)
    {
      mValue = aValue;
      mHasValue = true;
    }

    public bool IsNull { get { return !mHasValue; } }

    public override string ToString()
    {
      return mHasValue ? mValue.ToString(CultureInfo.InvariantCulture) : "null";
    }
  }
}
