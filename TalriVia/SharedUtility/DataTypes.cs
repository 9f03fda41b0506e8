/*
 * Declares one enum whose members name kinds of values, from scalars to lists, binary forms and
 * points; with no explicit values, each member's number is its position, so Function is zero.
 */
using System;

namespace TalriVia.SharedUtility
{
  public enum DataTypes
  {
    Function,
    String,
    Int16,
    Int32,
    UInt32,
    Int64,
    DateTime,
    Boolean,
    TAGLIST,
    List_TAGLIST,
    List_String,
    List_Object,
    List_Other,
    Binary,
    LargeBinary,
    LargeBinaryPath,
    LogLevel,
    Point,
    Size,
    Single,
    Double,
    PW2,
    PW3,
    XmlObj,
  }
}
