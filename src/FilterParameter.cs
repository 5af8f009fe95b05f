/*
 * Bundles a filter value with a separately given type and a marker saying whether it is single,
 * list or dictionary.
 */
using System;

namespace CALLATIA.Db;

public sealed class FilterParameter
{
 /// <summary>
 /// Nothing is checked or inferred: the type is stored as given, and enumerationType defaults to
 /// None.
 /// </summary>
 public FilterParameter(object value, Type type, FilterParameterEnumerationType enumerationType = FilterParameterEnumerationType.None)
 {
  Value = value;
  Type = type;
  EnumerationType = enumerationType;
 }

 public Type Type { get; set; }

 public FilterParameterEnumerationType EnumerationType { get; set; }

 public object Value { get; set; }
}

public enum FilterParameterEnumerationType
{
 None,
 List,
 Dictionary
}
