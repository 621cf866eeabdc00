using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    /// <summary>
    /// JSON reply to a command: errorCode 0 means success, and errorText carries a message or
    /// warning.
    /// </summary>
    public class EgaisResponse : JsonHelper
    {
        /// <summary>
        /// Код выполнения команды. 0 - OK
        /// </summary>
        public int ErrorCode = -1;

        /// <summary>
        /// Текстовое описание ошибки к команде
        /// </summary>
        public string ErrorText = "";

        public EgaisResponse()
        {
        }

        public EgaisResponse(int code, string text, params object[] args)
        {
            Error(code, text, args);
        }

        /// <summary>
        /// Была ли выполнена команда успешно?
        /// </summary>
        public bool IsSuccess { get { return ErrorCode == 0; } }

        /// <summary>
        /// Есть ли предупреждение о процедуре?
        /// </summary>
        public bool IsWarning { get { return ErrorCode == 0 && (!string.IsNullOrEmpty(ErrorText) && ErrorText != "OK"); } }

        /// <summary>
        /// Есть ли ошибка при выполнении команды?
        /// </summary>
        public bool IsError { get { return ErrorCode != 0; } }

        /// <summary>
        /// Выполнение команды успешно
        /// </summary>
        /// <returns></returns>
        public EgaisResponse Success()
        {
            ErrorCode = 0;
            ErrorText = "OK";
            return this;
        }

        /// <summary>
        /// Предупреждение о выполнении операции
        /// </summary>
        /// <param name="text">Текст предупреждения</param>
        /// <param name="args">Параметры для sprintf</param>
        /// <returns></returns>
        public EgaisResponse Warning(string text, params object[] args)
        {
            ErrorCode = 0;
            ErrorText = string.Format(text, args);
            return this;
        }

        /// <summary>
        /// Ошибка выполнения команды
        /// </summary>
        /// <param name="code">Код ошибки</param>
        /// <param name="text">Текст ошибки</param>
        /// <param name="args">Параметры для sprintf</param>
        /// <returns></returns>
        public EgaisResponse Error(int code, string text, params object[] args)
        {
            ErrorCode = code;
            ErrorText = string.Format(text, args);
            return this;
        }

        /// <summary>
        /// Создать json объект с ошибкой
        /// </summary>
        /// <param name="code">Код ошибки</param>
        /// <param name="text">Текст ошибки со sprintf спецификаторами</param>
        /// <param name="args">Параметры для sprintf</param>
        /// <returns></returns>
        public static string Err(int code, string text, params object[] args)
        {
            return new EgaisResponse() {ErrorCode = code, ErrorText = string.Format(text, args)}.ToString();
        }

        /// <summary>
        /// Rebuilds the JSON each time, so repeated calls do not duplicate members. Example:
        /// Error(3, "x") gives {"errorCode":3,"errorText":"x"}.
        /// </summary>
        public override string ToString()
        {
            JsonInit();
            AddValue("errorCode", ErrorCode);
            if (ErrorText != null)
                AddValue("errorText", ErrorText);
            return base.ToString();
        }
    }
}
