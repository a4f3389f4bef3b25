/*
 * A property bag describing one data-access parameter: name, type, precision, scale, size,
 * source-column mapping and value.
 */
using System;

namespace CaldeVio {
  public class DataAccessParameter {
    public string ParameterName { get; set; }
    public Type DbType { get; set; }
    public byte Precision { get; set; }
    public byte Scale { get; set; }
    public int Size { get; set; }
    public string SourceColumn { get; set; }
    public bool SourceColumnNullMapping { get; set; }
    public object Value { get; set; }
  }
}
