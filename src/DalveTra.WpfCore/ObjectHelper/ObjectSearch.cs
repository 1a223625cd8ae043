using System.Windows;
using System.Windows.Media;
using System.Collections;
using System.Collections.Generic;

namespace DalveTra.WpfCore.ObjectHelper;

public static class ObjectSearch
{
    /// <summary>
    /// 此方法将搜索所提供的parent的任意深度, 并直接从parent的子节点中返回 "第一个" 
    /// (maxDepth=1是当前视图(从parent)中的直接(first)子视图; maxDepth=0 虽然允许但无意义因为parent不可能是返回第一个))。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="parent"></param>
    /// <param name="maxDepth"></param>
    /// <returns></returns>
    public static T FindClosestLogicalChildren<T>(this DependencyObject parent, int maxDepth) where T : DependencyObject
    {
        // Depth widens one level per pass, so a match at depth 2 is preferred over one at depth 3
        // in an earlier branch. Example: maxDepth=3 searches to depth 1, then 2, then 3.
        for (int i = 1; i <= maxDepth; i++)
        {
            // A copy is passed because FindChild decrements its ref argument, which would
            // otherwise shift the loop counter.
            var depth = i;
            var found = FindChild<T>(parent, ref depth);
            if (found is not null && found.Count > 0)
            {
                return found[0];
            }
        }

        // Returns null when nothing is found within maxDepth; maxDepth of 0 or less always lands
        // here.
        return default!;
    }

    private static List<T> FindChild<T>(DependencyObject parent, ref int maxDepth) where T : DependencyObject
    {
        // The ref counter is decremented once per call; each child is searched with its own copy
        // of the remaining depth, so later siblings get as much depth as earlier ones.
        maxDepth -= 1;
        foreach (var rawChild in LogicalTreeHelper.GetChildren(parent))
        {
            if (rawChild is not DependencyObject child)
            {
                continue;
            }

            if (child is T childT)
            {
                return new List<T> { childT };
            }

            if (maxDepth <= 0)
            {
                continue;
            }

            // Only the first result is taken, so the list never holds more than one item.
            var childDepth = maxDepth;
            foreach (var childOfChild in FindChild<T>(child, ref childDepth))
            {
                return new List<T> { childOfChild };
            }
        }

        return new List<T>();
    }

    /// <summary>
    /// 逻辑子元素是每个WPF元素的数据部分。如果你需要访问一个元素的操作或外观,那么你需要访问它的可视化子元素。
    /// Visual.Close
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="parent"></param>
    /// <returns></returns>
    public static IEnumerable<T> FindLogicalChildren<T>(this DependencyObject parent) where T : DependencyObject
    {
        // Null parent yields an empty sequence instead of throwing.
        if (parent is null)
        {
            yield break;
        }

        // Depth-first pre-order: a parent is yielded before its descendants, and a match still has
        // its own subtree searched.
        foreach (var rawChild in LogicalTreeHelper.GetChildren(parent))
        {
            if (rawChild is not DependencyObject child)
            {
                continue;
            }

            if (child is T childT)
            {
                yield return childT;
            }

            foreach (var t in FindLogicalChildren<T>(child))
            {
                yield return t;
            }
        }
    }

    /// <summary>
    /// 可视化子视图是包含可视化的屏幕元素。Visual.New
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="parent"></param>
    /// <returns></returns>
    public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent is null)
        {
            yield break;
        }

        // Only the visual tree is walked, so elements from unapplied templates or unloaded content
        // are not found.
        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childrenCount; i++)
        {
            if (VisualTreeHelper.GetChild(parent, i) is not { } child)
            {
                continue;
            }

            if (child is T childT)
            {
                yield return childT;
            }

            foreach (var t in FindVisualChildren<T>(child))
            {
                yield return t;
            }
        }
    }

    /// <summary>
    /// 找到子元素的逻辑组件  
    /// </summary>
    /// <typeparam name="T">子组件的类型</typeparam>
    /// <param name="parent">父控件</param>  
    /// <param name="childName">x:Name或Name</param> 
    /// <returns></returns>
    public static T FindLogicalChild<T>(DependencyObject parent, string childName)
        where T : DependencyObject
    {
        // 验证父类  
        if (parent == null)
        {
            return null!;
        }

        T childFound = null!;
        // 获取逻辑元素  
        foreach (var obj in LogicalTreeHelper.GetChildren(parent))
        {
            // 如果子元素不是制定类型,查找下一级逻辑子树  
            // A child of the type whose name differs is searched below as well.
            if ((obj as T) == null || (!string.IsNullOrEmpty(childName) && (obj as FrameworkElement)?.Name != childName))
            {
                var depChild = obj as DependencyObject;
                if (depChild != null)
                {
                    // Non-DependencyObject children such as plain strings are skipped, leaving
                    // childFound unchanged.
                    childFound = FindLogicalChild<T>(depChild, childName);
                }

                // 没找到子元素,继续下一个  
                if (childFound == null)
                {
                    continue;
                }

                // 找到子元素,退出  
                break;
            }

            // 如果子元素是指定类型, 未指定名称,则返回  
            if (string.IsNullOrEmpty(childName))
            {
                childFound = (T)obj;
                break;
            }

            // 如果指定了名字  
            var frameworkElement = obj as FrameworkElement;
            // Compares Name only on FrameworkElement; other types of T can never match a given
            // name.
            if (frameworkElement?.Name == childName) // 直接用反射更方便。  
            {
                childFound = (T)obj;
                break;
            }
        }

        // Null when no matching child exists.
        return childFound;
    }

    /// <summary>
    /// 找到子元素的可视化组件  
    /// </summary>
    /// <typeparam name="T">子组件的类型</typeparam>
    /// <param name="parent">父控件</param> 
    /// <param name="childName">x:Name或Name</param> 
    /// <returns></returns>
    public static T FindVisualChild<T>(DependencyObject parent, string childName)
        where T : DependencyObject
    {
        // 验证父类  
        if (parent == null)
        {
            return null!;
        }

        T foundChild = null!;
        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        // 查找子元素  
        for (var i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // 如果子元素不是制定类型,查找下一级子树  
            if (child as T == null || (!string.IsNullOrEmpty(childName) && (child as FrameworkElement)?.Name != childName))
            {
                // A child of the right type whose name differs is descended into as well, so a
                // named match nested beneath it is found.
                foundChild = FindVisualChild<T>(child, childName);

                // 没找到子元素,继续下一个  
                if (foundChild == null)
                {
                    continue;
                }

                // 找到子元素,退出  
                break;
            }

            // 如果子元素是指定类型 未指定名称,则返回  
            if (string.IsNullOrEmpty(childName))
            {
                foundChild = (T)child;
                break;
            }

            // 如果指定了名字  
            var frameworkElement = child as FrameworkElement;
            if (frameworkElement?.Name == childName) // 直接用反射更方便。  
            {
                foundChild = (T)child;
                break;
            }
        }

        return foundChild;
    }

    /// <summary>
    /// 根据child向父级递归查找T类型的元素
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="child"></param>
    /// <returns></returns>
    public static T FindLogicalParentOf<T>(DependencyObject child) where T : FrameworkElement
    {
        // Walks the logical parent chain upward; returns null at the root without ever testing the
        // start element itself.
        var parentObject = LogicalTreeHelper.GetParent(child);

        // we've reached the end of the tree  
        if (parentObject == null)
        {
            return null!;
        }

        // check if the parent matches the type we're looking for  
        if (parentObject is T parent)
        {
            return parent;
        }

        return FindLogicalParentOf<T>(parentObject);
    }
}
