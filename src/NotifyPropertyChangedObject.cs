/*
 * Backs bindable properties with a store keyed by name. A derived class's getters and setters call
 * GetPropertyValue and SetPropertyValue, which find the entry by the caller's member name. A
 * setter raises PropertyChanged only when the value really changes, and passes the change to the
 * shared LogAction when the property's attribute asks for it. Commands are cached the same way,
 * one per calling property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DraroVia
{
    /// <summary>
    /// Change-notifying base; at construction every property carrying BralarexPropertyAttribute gets
    /// a store entry holding its type's default value.
    /// </summary>
    public class NotifyPropertyChangedObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Filled only by the constructor from public properties, so a getter or setter on an
        /// unmarked or non-public property finds no entry.
        /// </summary>
        protected Dictionary<String, BralarexProperty> m_Properties = new Dictionary<string, BralarexProperty>();
        protected Dictionary<String, ICommand> m_Commands = new Dictionary<string, ICommand>();

        public NotifyPropertyChangedObject()
        {
            // GetType() gives the runtime type, so properties declared in derived classes are
            // scanned too, and the attribute counts even when inherited.
            foreach (var f in this.GetType().GetProperties())
            {
                BralarexPropertyAttribute attr;
                if ((attr = f.GetCustomAttributes(typeof(BralarexPropertyAttribute), true).FirstOrDefault() as BralarexPropertyAttribute) != null)
                {
                    var name = f.Name;
                    var value = TypeExtensions.GetDefaultValue(f.PropertyType);
                    m_Properties.Add(name, new BralarexProperty(attr) { Value = value });
                }
            }
        }

        /// <summary>
        /// Prefix of each logged change, as in "dev.Freq=[5]"; when it is null, the part before the
        /// dot is empty.
        /// </summary>
        public String Self { get; set; }

        /// <summary>
        /// Static, so one action receives changes from every instance; while it is unset, changes
        /// are not logged.
        /// </summary>
        static public Action<String> LogAction { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Throws KeyNotFoundException when the property carries no BralarexPropertyAttribute, since
        /// only marked properties get an entry.
        /// </summary>
        protected Object GetPropertyValue([CallerMemberName] string propertyName = "")
        {
            return this.m_Properties[propertyName].Value;
        }

        protected T GetPropertyValue<T>([CallerMemberName] string propertyName = "")
        {
            return (T)this.m_Properties[propertyName].Value;
        }

        /// <summary>
        /// The reference test catches the same object and two nulls; Equals then catches equal
        /// boxed values, which never share a reference. On a change the order is store, notify,
        /// then log, so handlers already read the new value. Returns true only when the value was
        /// stored.
        /// </summary>
        protected Boolean SetPropertyValue(Object value, [CallerMemberName] string propertyName = "")
        {
            var old = this.GetPropertyValue(propertyName);
            if (old == value)
                return false;

            if (old == null || old.Equals(value) == false)
            {
                this.m_Properties[propertyName].Value = value;
                this.NotifyPropertyChanged(propertyName);

                if(this.m_Properties[propertyName].Attribute.IsLogChanged)
                {
                    LogAction?.Invoke(String.Format("{0}.{1}=[{2}]", Self, propertyName, value));
                }
                return true;
            }
            return false;
        }

        protected Boolean SetPropertyValue<T>(T value, [CallerMemberName] string propertyName = "")
        {
            return this.SetPropertyValue((Object)value, propertyName);
        }

        /// <summary>
        /// Compares references only and raises no event and writes no log, so an equal boxed value
        /// is still stored and true is returned.
        /// </summary>
        protected Boolean SetPropertyValueSilently(Object value, [CallerMemberName] string propertyName = "")
        {
            var old = this.GetPropertyValue(propertyName);
            if (old != value)
            {
                this.m_Properties[propertyName].Value = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first call for a name creates and caches the command; later calls return it and
        /// ignore the delegates passed.
        /// </summary>
        protected ICommand GetCommand(Action<Object> execute, Predicate<Object> canExecute, [CallerMemberName] string propertyName = "")
        {
            if (!this.m_Commands.ContainsKey(propertyName))
                this.m_Commands.Add(propertyName, new RelayCommand(execute, canExecute));

            return this.m_Commands[propertyName];
        }

        protected ICommand GetCommand(Action<Object> execute, [CallerMemberName] string propertyName = "")
        {
            if (!this.m_Commands.ContainsKey(propertyName))
                this.m_Commands.Add(propertyName, new RelayCommand(execute));

            return this.m_Commands[propertyName];
        }
    }
}
