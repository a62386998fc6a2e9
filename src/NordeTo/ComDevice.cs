using System;
using System.Text;

namespace NordeTo
{
    public static class ComDevice
    {
        /// <summary>
        /// Проверка лицензионного соглашения услуги (Бесплатное или Платное)
        /// </summary>
        public const bool test = false;
        /// <summary>
        /// Журнал действий библиотеки
        /// </summary>
        public static string Logs = String.Empty;
        private static int comDeviceCount = 0;
        /// <summary>
        /// Количество создаваемых объекта класса
        /// </summary>
        public static int CountComDevice { get { return comDeviceCount; } }
        public static DateTime DataLicense = default(DateTime); // Срок окончания лицензии на услуги (бесплатно или платное)
        /// <summary>
        /// Ключ лицензии подключенных услуг или список дополнительных лицензий на работу с библиотекой библиотеки (разделитель "; ")
        /// </summary>
        public static string LicenseKey = String.Empty;

        /// <summary>
        /// Создание нового устройства
        /// </summary>
        /// <returns>
        /// Номер устройства
        /// </returns>
        public static int NewComDevice()
        {
            return (int)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "O39:71c70M", null);
        }

        static string ReadState()
        {
            return (string)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "h&%q(1c70M", null);
        }

        /// <summary>
        /// Запуск теста
        /// </summary>
        /// <param name="EmailTest">
        /// E-mail адрес, который использовался при регистрации в базе данных тестовых ключей.
        /// </param>
        public static void GetTest(string EmailTest = "")
        {
            object[] args = new object[] { EmailTest };
            EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "", args);
        }
        /// <summary>
        /// Получить версию с настройками (смотрите  GetSettings -  расширеные настройки)
        /// </summary>
        /// <param name="Verifi">
        /// Проверять дополнительные варианты оформления версии
        /// </param>
        /// <param name="CountLic">
        /// Проверить наличие лицензии на определённое количество касс
        /// </param>
        /// <param name="KeySubLicensing">
        /// Дополнительный проверяемный ключ
        /// </param>
        /// <returns>
        /// Версия с тегом ключей и настроек
        /// </returns>
        public static string GetComSettings(bool Verifi = true, int CountLic = 0, string KeySubLicensing = "")
        {
            object[] args = new object[] { Verifi, CountLic, KeySubLicensing };
            return (string)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "", args);
        }
        public static int LicenseVerification(int Status = 0, string KeySubLicensing = "")
        {
            object[] args = new object[] { Status, KeySubLicensing };
            return (int)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "", args);
        }

        static void WriteState(int i)
        {
            object[] args = new object[] { i };
            EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "", args);
        }
        /// <summary>
        /// Печать документа c проверкой прав
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="Unit"></param>
        /// <param name="NewTask">
        /// Выполнить операцию в новом потоке
        /// </param>
        /// <param name="NoRandom">
        /// Отключить генератор случайных значений
        /// </param>
        /// <returns></returns>
        public static bool PostCheck(object Data, Unit Unit, bool NewTask = false, bool NoRandom = false)
        {
            object[] args = new object[] { Data, Unit, NewTask, NoRandom };
            return (bool)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "", args);
        }
        private sealed class UnitPayload
        {
            public object Data;
            public Unit Unit;
            public bool NewTask;
            public string Text;
            public string Label;
        }
        /// <summary>
        /// Проверка суммы чека
        /// </summary>
        /// <param name="Data">Данные или команда на печать документа</param>
        public static void CheckData(object Data)
        {
            object[] args = new object[] { Data };
            EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "", args);
        }
        /// <summary>
        /// Создание заголовка HTTP для версии литсензии
        /// </summary>
        /// <param name="html">Тело запроса</param>
        public static void HttpVersion(System.Text.StringBuilder html)
        {
            object[] args = new object[] { html };
            EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "", args);
        }
    }
}
