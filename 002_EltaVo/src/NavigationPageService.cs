/*
 * Caches one instance per page type, created when the type is first registered, so every lookup
 * for that type returns the same instance.
 */
using System.Windows;
using Wpf.Ui;

namespace EltaVo;

public class NavigationPageService : IPageService
{
    private readonly Dictionary<Type, object> _pages = new();

    public void SetPage<T>() where T : class, new()
    {
        // Registering a type again keeps the first instance.
        if (!_pages.ContainsKey(typeof(T)))
        {
            _pages.Add(typeof(T), new T());
        }
    }

    public T? GetPage<T>() where T : class
    {
        if (_pages.TryGetValue(typeof(T), out var page))
        {
            return (T?)page;
        }
        return null;
    }

    public FrameworkElement? GetPage(Type pageType)
    {
        if (_pages.TryGetValue(pageType, out var page))
        {
            return (FrameworkElement?)page;
        }
        return null;
    }
}
