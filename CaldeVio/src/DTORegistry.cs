using System;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;

namespace CaldeVio {
  /// <summary>
  /// Работа с реестром Windows
  /// </summary>
  public static class DTORegistry {
    /// <summary>
    /// В случае ошибки - сообщение будет содержать диагностическое сообщение об ошибке
    /// </summary>
    public static string Message = "";

    /// <summary>
    /// Получить параметр их указанного именем раздела реестра для текущего приложения
    /// </summary>
    /// <param name="AppName">Имя раздела реестра</param>
    /// <param name="Key">имя параметра</param>
    /// <returns></returns>
    public static string RGetKey(string AppName, string Key) {
      // Reads from HKLM\SOFTWARE\<company from AssemblyCompanyAttribute>\<AppName>.
      Message = "";
      object[] attrs = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
      if (attrs.Count() < 1) {
        Message = "Company Name not found in assembly attributes";
        return "";
      }
      string ComName = ((AssemblyCompanyAttribute)attrs[0]).Company;
      try {
        using RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE");
        using RegistryKey vskey = SoftwareKey.OpenSubKey(ComName);
        if (vskey == null) {
          Message = "Registry section " + ComName + " not found in \"SOFTWARE\" section of registry";
          return "";
        }
        using RegistryKey appkey = vskey.OpenSubKey(AppName);
        if (appkey == null) {
          Message = "Registry section " + AppName + " not found in \"SOFTWARE\\"+AppName+"\" section of registry";
          return "";
        }
        // A missing value makes GetValue return null. ToString then throws, so the catch returns
        // "" with Message set.
        return appkey.GetValue(Key).ToString();
      } catch(Exception e) {
        Message = e.Message;
        return "";
      }
    }
    /// <summary>
    /// Записать параметр указанного именем раздела реестра для текущего приложения
    /// </summary>
    /// <param name="AppName">Имя раздела реестра</param>
    /// <param name="Key">имя параметра</param>
    /// <returns></returns>
    public static bool RSetKey(string AppName, string Key, string Value) {
      // Opens the keys for writing and creates the company and app subkeys if they are missing.
      // Writing under HKLM usually needs admin rights, and a failure lands in the catch.
      Message = "";
      object[] attrs = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
      if (attrs.Count() < 1) {
        Message = "Company Name not found in assembly attributes";
        return false;
      }
      string ComName = ((AssemblyCompanyAttribute)attrs[0]).Company;
      try {
        using RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE",true);
        RegistryKey vskey = SoftwareKey.OpenSubKey(ComName, true);
        if (vskey == null) {
          vskey = SoftwareKey.CreateSubKey(ComName);
        }
        if (vskey == null) {
          return false;
        }
        RegistryKey appkey = vskey.OpenSubKey(AppName, true);
        if (appkey == null) {
          appkey = vskey.CreateSubKey(AppName);
        }
        if (appkey == null) {
          return false;
        }
        // Both subkeys are disposed once the value is written.
        using (vskey) using (appkey)
          appkey.SetValue(Key, Value);
        return true;
      } catch(Exception e) {
        Message = e.Message;
        return false;
      }
    }

  }
}
