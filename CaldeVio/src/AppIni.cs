/*
 * Keeps the program's registration state in two places. The first is an XML ini file in the folder
 * from dto.GetDataFolder, which holds keys k1 and k2, an AES-encrypted install date and an
 * AES-encrypted activation key. The second is a marker file under ApplicationData\eps, which holds
 * only the encrypted install date. ReadData loads the ini. When the ini is missing or damaged,
 * _checkregdata reads the marker and either calls Install to rewrite the files, or calls Activate
 * once the evaluation window has passed. Activate gets a key through InputKeyFunc, checks it with
 * the activation server and persists it through _saveini. Encode and Decode encrypt strings with
 * the activation key when there is one, or with k1/k2 otherwise. Message carries the last error
 * text back to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace CaldeVio {
  /// <summary>
  /// Описывает переменные ini-файла приложения
  /// </summary>
  public class AppIni {

    /// <summary>
    /// Name of the ini file; ReadData and _saveini both join it to the data folder, so they always
    /// agree on one path.
    /// </summary>
    protected string fnm = "jrvds.yrg";

    /// <summary>
    /// Если BETA то устанавливает срок жизни
    /// </summary>
    public bool IsBeta = false;
    /// <summary>
    /// Ключи для шифрации ini файла
    /// </summary>
    public string k1 = Guid.NewGuid().ToString(), k2 = Guid.NewGuid().ToString();
    /// <summary>
    /// Дата начала работы программы
    /// </summary>
    protected DateTime Installed = DateTime.MinValue;
    /// <summary>
    /// Ключ активации
    /// </summary>
    protected string akey = "";
    /// <summary>
    /// Язык
    /// </summary>
    public string Language = "EN";
    /// <summary>
    /// Сервер активации 
    /// </summary>
    protected string aurl = "";
    /// <summary>
    /// Сервер активации (альтернативный)
    /// </summary>
    protected string aurl1 = "";
    /// <summary>
    /// Сервер активации (аварийный)
    /// </summary>
    protected string aurl2 = "";
    /// <summary>
    /// Сервер выдачи нового ключа
    /// </summary>
    public string buyurl = "http://www.vendor.example/Buy";
    /// <summary>
    /// Сервер выдачи нового ключа (альтернативный)
    /// </summary>
    public string buyurl1 = "";
    /// <summary>
    /// Сервер выдачи нового ключа (аварийный)
    /// </summary>
    public string buyurl2 = "";
    /// <summary>
    /// Length of the evaluation window in days, checked by _checkregdata, ReadData and
    /// EvaluationDaysLeft.
    /// </summary>
    protected int evaldays = 30;

    public string downloaduri = "http://www.vendor.example";
    public string supporturi = "http://www.vendor.example/Home/Contact";
    /// <summary>
    /// Base address for the GET request built in Activate; downloaduri is quoted in the beta-expiry
    /// message.
    /// </summary>
    public string activateuri = "http://www.vendor-activation.example/api/ak";
    public string helpuri = "http://www.vendor.example";

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string Message = "";

    /// <summary>
    /// Получить имя программы 
    /// </summary>
    /// <returns></returns>
    public virtual string GetAppName() {
      // The name returned here becomes the XML root element name, the source of the marker file
      // name and part of several AES passwords. An override therefore changes both where the files
      // are looked for and how they decrypt.
      return Assembly.GetEntryAssembly().GetName().Name;
    }
    /// <summary>
    /// These four strings are mixed into the AES passwords of the dt and ak elements. Changing any
    /// of them makes existing ini values undecryptable.
    /// </summary>
    private string _dtk1 = "DT_KEY_1_PLACEHOLDER";
    private string _dtk2 = "DT_KEY_2_PLACEHOLDER";
    private string _kk1 = "AK_KEY_1_PLACEHOLDER";
    private string _kk2 = "AK_KEY_2_PLACEHOLDER";

    /// <summary>
    /// Forwards to the virtual GetAppName, so a derived class controls the product name used
    /// everywhere below.
    /// </summary>
    private string _getproduct() {
      return GetAppName();
    }

    /// <summary>
    /// Builds the marker file path by interleaving letters of the fixed alphabet with the
    /// lower-cased product name. For product "Ab" the loop adds sss[0], 'a', sss[1], 'b', giving
    /// "paob". An empty string is returned when the eps folder can't be created, and callers treat
    /// that as failure.
    /// </summary>
    private string _getepsfile() {
      string prd = _getproduct();
      string sss = "pqowieurytlaksjdhfgmznxbcv";
      int ns = 0;
      string re = "";
      string rp;
      string s = prd.ToLower();
      for (int i = 0;i<s.Length;i++) {
        char cc = s[i];
        // Wraps the index so product names longer than the 26-letter alphabet reuse it from the
        // start.
        if (ns>=sss.Length) ns=0;
        re += sss[ns];
        re += cc;
        ns++;
      }
      rp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      rp = rp + (rp.EndsWith("\\") ? "" : "\\") + "eps";
      if (!System.IO.Directory.Exists(rp)) {
        try {
          System.IO.Directory.CreateDirectory(rp);
        } catch (Exception) {
          s = "";
          return s;
        }
      }
      return rp+"\\" + re;
    }

    /// <summary>
    /// Returns the file text, or the sentinel "error" (no path or read failure) or "nofile".
    /// _checkregdata branches on these exact strings.
    /// </summary>
    private string _getrkey() {
      string s = _getepsfile();
      if (String.IsNullOrWhiteSpace(s)) return "error";
      if (!System.IO.File.Exists(s)) 
        return "nofile"; 
      try {
        return System.IO.File.ReadAllText(s);
      } catch(Exception) {
        return "error";
      }
    }

    /// <summary>
    /// Overwrites the marker file; false when no path could be built or the write throws.
    /// </summary>
    private bool _setrkey(string rkey) {
      string fnm = _getepsfile();
      if (String.IsNullOrWhiteSpace(fnm)) return false;
      try {
        System.IO.File.WriteAllText(fnm,rkey);
      } catch(Exception) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Recovery path used when the ini is missing or unusable. With no marker file, today becomes
    /// the install date and Install(true) writes both files. Otherwise the marker is decrypted with
    /// product-derived passwords, and its first 8 characters must be digits before dto.CToD parses
    /// it. A valid, unexpired date goes to Install(false), which rewrites only the ini. The result
    /// of Install or Activate is returned.
    /// </summary>
    private bool _checkregdata() {
      string s = _getrkey();
      string knm;
      string date;
      DateTime dt;

      if (s == "error") {
        Message = dto.Translate("Can not read system file of application.","Не могу прочитать системный файл приложения");
        return false;
      }
      if (s == "nofile") {
        Installed = DateTime.Today;
        return Install(true);
      }
      knm=_getproduct();
      date = "";
      try {
        date = DSecurity.DecryptAes(Convert.FromBase64String(s), knm + "REG_SALT_1", "REG_SALT_2" + knm);
      } catch (Exception) {
        Message = dto.Translate("Application not initialized (2)! Run setup again.","Приложение не инициализировано (2)! Выполните установку заново.");
        return false;
      }
      if (date.Length < 8) {
        Message = dto.Translate("Application not initialized (3)! Run setup again.","Приложение не инициализировано (3)! Выполните установку заново.");
        return false;
      }
      for (int i=0;i<8;i++) {
        if (!Char.IsDigit(date[i])) {
          Message = dto.Translate("Application not initialized (4)! Run setup again.","Приложение не инициализировано (4)! Выполните установку заново.");
          return false;
        }
      }
      dt = dto.CToD(date);
      // Example with evaldays 30: a date stored 30 days ago is read as midnight. At 10:00 today
      // the span is about 30.4 days, which is over 30, so Activate runs.
      if (dto.IsDateTimeEmpty(dt) || (DateTime.Now - dt).TotalDays > evaldays) {
        // срок действия закончился
        Message = dto.Translate("Evaluation period exceeded!", "Период ознакомления с программой завершён!");
        return Activate();
      }
      Installed = dt;
      return Install(false);
    }

    /// <summary>
    /// Main entry point. A missing ini is first rebuilt through _checkregdata and then read below.
    /// A parse error, a wrong root, a blank k1/k2 or an undecryptable dt rebuild the file and
    /// return false even when the rebuild succeeds. A bad ak only sets Message. Without an
    /// activation key, the marker is recreated if absent and the evaluation window is checked.
    /// </summary>
    public virtual bool ReadData() {
      Message = "";
      dto.Message = "";
      string folder = dto.GetDataFolder(GetAppName());

      // An empty folder means dto failed, so its message is passed on.
      if (String.IsNullOrWhiteSpace(folder)) {
        Message = dto.Message;
        return false;
      }
      string nm = folder + (folder.EndsWith("\\") ? "" : "\\") + fnm;
      // Once _checkregdata succeeds, the ini exists, so control falls through to open it.
      if (!System.IO.File.Exists(nm)) {
        // файл не прочитался будем проверять регистрационные данные
        if (!_checkregdata()) return false;
      }

      XDocument xdoc = null;
      FileStream fs = null;
      try {
        fs = new FileStream(nm, FileMode.Open, FileAccess.Read, FileShare.Read);
      } catch (Exception e1) {
        Message = "Couldn't open configuration from ini file (" + e1.Message + ")";
        return false;
      }
      try {
        // With DTD processing prohibited and no resolver, no document type declarations or
        // external resources are processed while loading.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (XmlReader reader = XmlReader.Create(fs, settings)) {
          xdoc = XDocument.Load(reader);
        }
        // The stream isn't in a using block, so it is closed here and again in the catch.
        fs.Close();
      } catch (Exception e2) {
        fs.Close();
        string m = "Couldn't read configuration from ini file (" + e2.Message + "). Attempt to recreate. ";
        // A message from a failed rebuild is appended after the read error; either way the call
        // reports false.
        if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
        return false;
      }

      string prd = _getproduct();
      XElement xroot = xdoc.Root;
      // The root element must carry the product name, as _saveini writes it.
      if (xroot.Name.LocalName != prd) {
        string m = "Invalid ini file (1). Attempt to recreate.";
        if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
        return false;
      }

      XElement xel = xroot.Element("k1");
      // A missing k1 element keeps the random GUID; a present but blank one forces a rebuild.
      if (xel != null) {
        if (String.IsNullOrWhiteSpace(xel.Value)) {
          string m = dto.Translate("Invalid key 1 in \"ini\" file! Key 1 format will be regenerated!", "Неправильный формат 1 ключа в \"ini\" файле! Ключ будет сгенерирован заново.");
          if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
          return false;
        }
        k1 = xel.Value;
      }

      xel = xroot.Element("k2");
      if (xel != null) {
        if (String.IsNullOrWhiteSpace(xel.Value)) {
          string m = dto.Translate("Invalid key 2 in \"ini\" file! Key 2 format will be regenerated!", "Неправильный формат 2 ключа в \"ini\" файле! Ключ будет сгенерирован заново.");
          if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
          return false;
        }
        k2 = xel.Value;
      }

      xel = xroot.Element("ak");
      if (xel != null) {
        try {
          akey = DSecurity.DecryptAes(Convert.FromBase64String(xel.Value), prd + _kk2 + k1, k2 + prd + _kk1);
        } catch (Exception) {
          Message = dto.Translate("Invalid activation key format in \"ini\" file! Make activation again!", "Неправильный формат ключа активации в \"ini\" файле! Выполните активацию заново!");
        }
      }

      xel = xroot.Element("dt");
      if (xel != null) {
        string sdt = "";
        try {
          sdt = DSecurity.DecryptAes(Convert.FromBase64String(xel.Value), k1 + prd + _dtk2, _dtk1 + prd + k2);
        } catch (Exception) {
          string m = dto.Translate("Invalid installation date format in \"ini\" file! Attempt to reset.", "Неправильный формат даты установки в \"ini\" файле! Попытка сбросить.");
          if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
          return false;
        }
        DateTime dt = dto.CToD(sdt);
        // An empty date is tolerated only when an activation key was read.
        if (String.IsNullOrWhiteSpace(akey) && dto.IsDateTimeEmpty(dt)) {
          string m = dto.Translate("Invalid installation date format in \"ini\" file! Attempt to reset.", "Неправильный формат даты установки в \"ini\" файле! Попытка сбросить.");
          if (!_checkregdata()) Message = m + " ; " + Message; else Message = m;
          return false;
        }
        Installed = dt;
      }

      // Re-creating the marker for unactivated installs lets a later _checkregdata find the same
      // install date. Example: Installed 31 days before today makes Today-30 later than Installed,
      // so Activate runs; exactly 30 days still passes.
      if (String.IsNullOrWhiteSpace(akey)) {
        string eps = _getepsfile();
        if (String.IsNullOrWhiteSpace(eps) || !System.IO.File.Exists(eps)) {
          _setrkey(Convert.ToBase64String(DSecurity.EncryptAes(dto.DToC(Installed), prd + "REG_SALT_1", "REG_SALT_2" + prd)));
        }
        if (DateTime.Today.AddDays(-evaldays) > Installed) {
          // срок действия закончился
          Message = dto.Translate("Evaluation period exceeded!", "Период ознакомления с программой завершён!");
          return Activate();
        }
      }
      return true;
    }


    public virtual bool ReadDataAdditional(string set, int i) {
      return true;
    }

    /// <summary>
    /// True once akey is non-blank; the setter does nothing.
    /// </summary>
    public bool IsActivated {
      get {
        return !String.IsNullOrWhiteSpace(akey);
      }
      set { }
    }

    /// <summary>
    /// Example: installed 10 days ago gives 20; past 30 days, or with Installed still at MinValue,
    /// the negative result is clamped to 0.
    /// </summary>
    public double EvaluationDaysLeft {
      get { 
        double db=evaldays-(DateTime.Today-Installed).TotalDays; 
        if (db < 0) return 0; 
        return db;
      }
      set { }
    }


    /// <summary>
    /// Активационные ключи (действующий ключ - ключ активации или ключ установки и его "инверсная" версия)
    /// </summary>
    private string kk1 {
      // Activation key when set, else k1; used as the first AES password by Encode and Decode.
      get {
        if (!String.IsNullOrWhiteSpace(akey)) return akey;
        return k1;
      }
      set { }
    }
    /// <summary>
    /// Активационные ключи (действующий ключ - ключ активации или ключ установки и его "инверсная" версия)
    /// </summary>
    private string kk2 {
      // The activation key with its first character switched between 'a' and 'b', so the two
      // passwords differ. "Axyz" gives "bxyz", and "Qxyz" gives "axyz". Without activation, k2 is
      // used.
      get {
        if (!String.IsNullOrWhiteSpace(akey)) {
          string s = akey;
          if (Char.ToLower(s[0]) == 'a') {
            s = "b" + s.Substring(1);
          } else {
            s = "a" + s.Substring(1);
          }
          return s;
        } else {
          return k2;
        }
      }
    }
 
    /// <summary>
    /// Output depends on activation state, because kk1 and kk2 change once akey is set.
    /// </summary>
    public string Encode(string key) {
      return Convert.ToBase64String(DSecurity.EncryptAes(key, kk1, kk2));
    }
 
    /// <summary>
    /// Tries the current pair, then k1/k2, so text encoded before activation still decodes
    /// afterwards. Bad Base64 or two failed attempts return the literal "Decoding error!".
    /// </summary>
    public string Decode(string key) {
      byte[] bkey=null;
      try {
        bkey = Convert.FromBase64String(key);
      } catch (Exception) {
        return "Decoding error!";
      }
      try {
        return DSecurity.DecryptAes(bkey, kk1, kk2);
      } catch (Exception e2) {
        string m = e2.Message;

      }
      try {
        return DSecurity.DecryptAes(bkey, k1, k2);
      } catch (Exception e1) {
        string m = e1.Message;

      }
      return "Decoding error!";

    }

    /// <summary>
    /// A beta build refuses, and a blank key from InputKey returns false. The key is encrypted with
    /// passwords built from dto.GenSN and sent as a query parameter. The reply has its first and
    /// last characters dropped, is Base64-decoded and decrypted. The key is accepted when that
    /// decryption doesn't throw.
    /// </summary>
    public virtual bool Activate() {
      if (IsBeta) {
        Message = "This is beta! It's life time is over. Please, download latest version from " + downloaduri + " and reinstall it.";
        return false;
      }
      string ns;
      ns = InputKey();
      if (String.IsNullOrWhiteSpace(ns)) {
        return false;
      }
      string sn = dto.GenSN();
      string k = sn.Trim() + "ACT_SALT_1";
      string f = "ACT_SALT_2" + sn.Trim();
      
      // Both query values are escaped, since Base64 text can contain '+', '/' and '='.
      var request = (HttpWebRequest)WebRequest.Create(activateuri + 
        "?company=" + Uri.EscapeDataString(sn) + 
        "&ak=" + Uri.EscapeDataString(Convert.ToBase64String(DSecurity.EncryptAes(ns, k, f))));
      
      var response = (HttpWebResponse)null;
      
      request.Method = "GET";

      try {
        response = (HttpWebResponse)request.GetResponse();
      } catch (Exception e1) {
        Message = dto.GetExceptionMessage(e1);
        return false;
      }
      // The product attribute seeds the reply's decryption password; k is reassigned while f keeps
      // its earlier value.
      object[] attrs = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
      if (attrs.Count() < 1) {
        Message = "Product Name not found in assembly attributes";
        return false;
      }
      string s = ((AssemblyProductAttribute)attrs[0]).Product;
      var str = "";
      using (var streamReader = new StreamReader(response.GetResponseStream())) {
        str = streamReader.ReadToEnd();
        k = s + "ACT_SALT_3";
        try {
          var data=Convert.FromBase64String(str.Substring(1,str.Length-2));
          var out1 = DSecurity.DecryptAes(data, k, f);
        } catch (Exception) {
          Message = "Invalid activation key! (Can not decrypt answer from server)";
          return false;
        }
      }
      // akey is set only after the reply checks out, then written to the ini by _saveini.
      akey = ns;
      return _saveini();
    }
    /// <summary>
    /// Ввести новый ключ активации программы (возвращает ключ или пустую строку)
    /// </summary>
    /// <returns></returns>
    public virtual string InputKey() {
      // With no InputKeyFunc assigned, the result is empty and Activate returns false.
      if (InputKeyFunc == null) return "";
      return InputKeyFunc(this);
    }
    /// <summary>
    /// Функция ввода ключа активации
    /// </summary>
    public Func<AppIni, string> InputKeyFunc = null;
    /// <summary>
    /// Произвести установку регистрационных данных (записываем ключи и дату установки программы)
    /// </summary>
    /// <returns></returns>
    public virtual bool Install(bool setreg) {
      // With setreg, the marker is written from the current Installed first; the ini is rewritten
      // in every successful case.
      if (setreg) {
        string knm = _getproduct();
        string str = Convert.ToBase64String(DSecurity.EncryptAes(dto.DToC(Installed), knm + "REG_SALT_1", "REG_SALT_2"+knm));
        if (!_setrkey(str)) {
          Message = "Can not save data to system file of the application!";
          return false;
        }
      }
      return _saveini();
    }
    
    /// <summary>
    /// Сохранить данные в INI-файле
    /// </summary>
    /// <returns></returns>
    private bool _saveini() {
      // Writes all four elements from current state. ak is written even when akey is empty, and
      // ReadData decrypts that back to a blank key, meaning not activated.
      Message = "";
      dto.Message = "";
      string folder = dto.GetDataFolder(GetAppName());

      if (String.IsNullOrWhiteSpace(folder)) {
        Message = dto.Message;
        return false;
      }
      string nm = folder + (folder.EndsWith("\\") ? "" : "\\") + fnm;
      string prd = _getproduct();

      XDocument xdoc = new XDocument();
      XElement xroot = new XElement(prd);
      xroot.Add(new XElement("k1", k1));
      xroot.Add(new XElement("k2", k2));
      // Password orders for dt and ak must stay in step with ReadData.
      xroot.Add(new XElement("dt", Convert.ToBase64String(DSecurity.EncryptAes(dto.DToC(Installed), k1 + prd + _dtk2, _dtk1 + prd + k2))));
      xroot.Add(new XElement("ak", Convert.ToBase64String(DSecurity.EncryptAes(akey.ToString(), prd + _kk2 + k1, k2 + prd + _kk1))));
      xdoc.Add(xroot);
      try {
        xdoc.Save(nm);
      } catch (Exception e1) {
        Message = dto.Translate("Couldn't write to \"ini\" file (" + e1.Message + ")! Run setup again.", "Не удалось записать в \"ini\" файл (" + e1.Message + ")! Выполните установку заново.");
        return false;
      }
      return true;
    }


    /// <summary>
    /// Добавление настроек INI файла при первичной инсталяции
    /// </summary>
    /// <param name="inicnt">текст ini файла</param>
    /// <returns>текст ini файла либо пустая строка</returns>
    public virtual string InstallAddSettings(string inicnt) {
      // Default leaves the text unchanged; a derived class may add settings.
      return inicnt;
    }

  }

}
