/*
 * IModifiableContainer requires SetModified taking the source object; the delegates name callback
 * signatures by their parameter and return types.
 */
using System.Collections.Concurrent;

namespace CaldeVio {
  public interface IModifiableContainer {
    void SetModified(object src);
  }

  public delegate void ObjectParameterVoidDelegate(object parm);
  public delegate bool ObjectParameterBoolDelegate(object parm);

  public delegate bool StringStringParametersBoolDelegate(string s1,string s2);

  public delegate void NoParametersVoidDelegate();

  public delegate object StringParameterObjectDelegate(string parm);
  public delegate string StringParameterStringDelegate(string key);
}
