// Stand-in for DevExpress.Mvvm (not served): the DependsOnProperties attribute and
// ViewModelSource.Create, which makes a proxy of a POCO view model that raises PropertyChanged
// when a virtual property is set, and for the properties that depend on it. Castle.Core makes
// the proxy.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Castle.DynamicProxy;

namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DependsOnPropertiesAttribute : Attribute
    {
        public DependsOnPropertiesAttribute(params string[] properties)
        {
            Properties = properties;
        }

        public string[] Properties { get; private set; }
    }
}

namespace DevExpress.Mvvm.POCO
{
    using DevExpress.Mvvm.DataAnnotations;

    public static class ViewModelSource
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public static T Create<T>(Expression<Func<T>> constructor) where T : class
        {
            var args = ((NewExpression)constructor.Body).Arguments
                .Select(a => Expression.Lambda(a).Compile().DynamicInvoke()).ToArray();
            return (T)Generator.CreateClassProxy(typeof(T), new[] { typeof(INotifyPropertyChanged) },
                ProxyGenerationOptions.Default, args, new NotifyInterceptor(typeof(T)));
        }

        private sealed class NotifyInterceptor : IInterceptor
        {
            private readonly Dictionary<string, List<string>> _dependants = new Dictionary<string, List<string>>();
            private PropertyChangedEventHandler _handler;

            public NotifyInterceptor(Type type)
            {
                foreach (var property in type.GetProperties())
                {
                    var attribute = property.GetCustomAttribute<DependsOnPropertiesAttribute>();
                    foreach (var name in attribute == null ? new string[0] : attribute.Properties)
                    {
                        if (!_dependants.ContainsKey(name))
                        {
                            _dependants[name] = new List<string>();
                        }
                        _dependants[name].Add(property.Name);
                    }
                }
            }

            public void Intercept(IInvocation invocation)
            {
                var name = invocation.Method.Name;
                if (name == "add_PropertyChanged")
                {
                    _handler += (PropertyChangedEventHandler)invocation.Arguments[0];
                    return;
                }
                if (name == "remove_PropertyChanged")
                {
                    _handler -= (PropertyChangedEventHandler)invocation.Arguments[0];
                    return;
                }
                invocation.Proceed();
                if (name.StartsWith("set_") && invocation.Method.IsSpecialName)
                {
                    var property = name.Substring(4);
                    Raise(invocation.Proxy, property);
                    List<string> dependants;
                    if (_dependants.TryGetValue(property, out dependants))
                    {
                        dependants.ForEach(d => Raise(invocation.Proxy, d));
                    }
                }
            }

            private void Raise(object sender, string property)
            {
                _handler?.Invoke(sender, new PropertyChangedEventArgs(property));
            }
        }
    }
}
