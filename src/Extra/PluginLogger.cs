/*
 * Writes plugin messages to the POS log. The LogMess methods also show the same text to the
 * cashier as a notification, warning or error titled with Name. The overloads with an argument
 * build the text with string.Format and keep the UI message on screen for 10 seconds.
 * GetAggregateMessage picks a readable message out of a wrapped exception, and MaskCard hides the
 * middle of card tracks before they are logged.
 */
using System;
using System.Linq;

using Resto.Front.Api;

namespace LormeDor.Front.Branorex.Extra
{
    /// <summary>
    /// Вывод сообщений в лог и интерфейс RMS.
    /// </summary>
    public static class PluginLogger
    {
        /// <summary>
        /// Имя плагина для вывода в уведомлении.
        /// </summary>
        public const string Name = "BRANOREX Plugin";

        #region Log

        public static void LogInfo(string mess, object arg)
        {
            PluginContext.Log.InfoFormat(mess, arg);
        }

        public static void LogInfo(string mess)
        {
            PluginContext.Log.Info(mess);
        }

        public static void LogWarn(string mess, object arg)
        {
            // The format string must contain only placeholders that arg can fill, such as {0};
            // otherwise string.Format throws.
            var mess2 = string.Format(mess, arg);
            PluginContext.Log.Warn(mess2);
        }

        public static void LogError(string mess, object arg)
        {
            var mess2 = string.Format(mess, arg);
            PluginContext.Log.Error(mess2);
        }

        public static void LogError(string mess)
        {
            PluginContext.Log.Error(mess);
        }

        #endregion Log

        #region LogMess

        public static void LogMessInfo(string mess, object arg)
        {
            var mess2 = string.Format(mess, arg);
            PluginContext.Log.Info(mess2);
            PluginContext.Operations.AddNotificationMessage(mess2, Name, TimeSpan.FromSeconds(10));
        }

        public static void LogMessWarn(string mess, object arg)
        {
            var mess2 = string.Format(mess, arg);
            PluginContext.Log.Warn(mess2);
            PluginContext.Operations.AddWarningMessage(mess2, Name, TimeSpan.FromSeconds(10));
        }

        public static void LogMessError(string mess, object arg)
        {
            var mess2 = string.Format(mess, arg);
            PluginContext.Log.Error(mess2);
            PluginContext.Operations.AddErrorMessage(mess2, Name, TimeSpan.FromSeconds(10));
        }

        public static void LogMessInfo(string mess)
        {
            PluginContext.Log.Info(mess);
            PluginContext.Operations.AddNotificationMessage(mess, Name);
        }

        public static void LogMessWarn(string mess)
        {
            PluginContext.Log.Warn(mess);
            PluginContext.Operations.AddWarningMessage(mess, Name);
        }

        public static void LogMessError(string mess)
        {
            PluginContext.Log.Error(mess);
            PluginContext.Operations.AddErrorMessage(mess, Name);
        }

        public static void LogMessError(Exception exception, string startErrorMessage = "")
        {
            var mess = GetAggregateMessage(exception);
            // The log gets the full exception text, with the optional prefix on its own line. The
            // UI gets only the short message from GetAggregateMessage.
            PluginContext.Log.Error($"{(string.IsNullOrEmpty(startErrorMessage) ? string.Empty : startErrorMessage + "\n")}{exception}");
            PluginContext.Operations.AddErrorMessage(mess, Name);
        }

        /// <summary>
        /// Получение внутренней ошибки из AggregateException.
        /// </summary>
        /// <param name="exception">Обрабатываемая ошибка-исключение.</param>
        /// <returns></returns>
        public static string GetAggregateMessage(Exception exception)
        {
            // Prefers the inner exception's message over the outer one.
            var innerMessage = exception?.InnerException?.Message ?? exception.Message;
            if (exception is AggregateException aggrEx)
            {
                // For an AggregateException, takes the first inner exception whose own inner
                // message is non-empty and is not the generic "one or more errors occurred" text.
                // If none qualifies, the earlier message stays.
                foreach (var inner in aggrEx.InnerExceptions?.Where(e => !string.IsNullOrEmpty(e.InnerException?.Message) && !e.InnerException.Message.Contains("Произошла одна или несколько ошибок.")))
                {
                    innerMessage = inner.InnerException.Message;
                    break;
                }
            }

            return innerMessage;
        }

        /// <summary>
        /// Номер карты для лога: видны только первые 6 и последние 4 символа.
        /// </summary>
        public static string MaskCard(string card) =>
            card == null || card.Length <= 10 ? card : card.Substring(0, 6) + new string('*', card.Length - 10) + card.Substring(card.Length - 4);

        #endregion LogMess
    }
}
