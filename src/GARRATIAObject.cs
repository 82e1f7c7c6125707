/*
 * Named object addressed by a dot-separated locator, with change notification from its base and
 * logging that tags each message with the locator in brackets.
 */
using System;
using System.Linq;

namespace DraroVia
{
    public class GARRATIAObject : NotifyPropertyChangedObject
    {
        /// <summary>
        /// Trims dots and spaces from both ends, then splits on dots. " a.b.c. " gives Name "c" and
        /// ParentLocator "a.b", and "x" gives Name "x" with an empty ParentLocator. Only null or
        /// empty input throws; whitespace alone yields empty parts.
        /// </summary>
        public GARRATIAObject(string locator)
        {
            if(String.IsNullOrEmpty(locator))
                throw new Exception("Locator can't be empty");

            Locator = locator.Trim('.', ' ');
            var items = Locator.Split('.');
            Name = items.LastOrDefault() ?? Locator;
            ParentLocator = String.Join(".", items.Take(items.Count() - 1).ToArray());
        }

        /// <summary>
        /// Neither part is checked or trimmed, so an empty parent gives a Locator that starts with
        /// a dot.
        /// </summary>
        public GARRATIAObject(string parent, string name)
        {
            Name = name;
            ParentLocator = parent;
            Locator = parent + "." + name;
        }

        public String Name { get; protected set; }
        public String Locator { get; protected set; }
        public String ParentLocator { get; protected set; }

        public void Log_Debug(String message)
        {
            Logger.Debug("[" + Locator + "] " + message);
        }

        public void Log_Info(String message)
        {
            Logger.Info("[" + Locator + "] " + message);
        }

        public void Log_Error(String message)
        {
            Logger.Error("[" + Locator + "] " + message);
        }

        public void Log_Error(String message, Exception ex)
        {
            Logger.Error("[" + Locator + "] " + message + " excpt=[" + ex.Message + "]" , ex);
        }
    }
}
