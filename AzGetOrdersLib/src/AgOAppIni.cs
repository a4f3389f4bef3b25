namespace AzGetOrders
{
    public class AgOAppIni : CaldeVio.AppIni
    {
        /// <summary>
        /// При создании экземпляра класса AgOAppIni необходимо определить
        /// URL для страницы покупки программы или регистрации пробной 
        /// версии в свойстве buyurl, унаследованном из CaldeVio.AppIni
        /// </summary>
        public AgOAppIni() : base()
        {
            // buyurl is inherited from CaldeVio.AppIni and is set here, after the base constructor
            // runs, so this value replaces whatever the base assigns.
            buyurl = "http://www.softshop.example/Buy/BuyAgO";
        }

        /// <summary>
        /// Возвращает имя приложения, унаследованная виртуальная функция
        /// </summary>
        public override string GetAppName()
        {
            // This overrides the inherited virtual GetAppName and always returns this fixed name.
            return "AzGetOrders";
        }
    }
}
