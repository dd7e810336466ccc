/*
 * Base class implementing INotifyPropertyChanged with two ways to name the changed property. The
 * compiler can fill in the caller's member name, or a lambda such as () => Title can supply a name
 * read from the expression. Passing null, as other view models here do, signals that all
 * properties changed.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace GarviTor.WPF.MVVMComponents
{
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string property_name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> expression)
        {
            // The cast throws for a lambda whose body is not a plain member access, such as () =>
            // a + b.
            var memberExpression = (MemberExpression)expression.Body;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberExpression.Member.Name));
        }
    }
}
