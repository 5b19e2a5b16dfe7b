/*
 * Two generic visual-tree walks, imported globally as static members so any file can call them
 * unqualified: a breadth-first downward search for the nearest descendant of a type, and an upward
 * walk to the first ancestor of a type.
 */
global using static PelneFen.Helpers.VisualTreeSearch;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PelneFen.Helpers
{
    /// <summary>
    /// 可视树查找（全局静态导入，视图中直接调用 FindVisualChild / FindParent）
    /// </summary>
    public static class VisualTreeSearch
    {
        /// <summary>
        /// 广度优先查找第一个指定类型的子元素（离 parent 最近的优先），找不到返回 null
        /// </summary>
        public static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;

            var queue = new Queue<DependencyObject>();
            queue.Enqueue(parent);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Every child of a node is tested before any grandchild, so the match nearest in
                // depth wins; the starting element itself is never tested.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is T found) return found;
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>
        /// 向上查找第一个指定类型的父元素，找不到返回 null
        /// </summary>
        public static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            // The walk starts at the parent, so the child is never returned even when it is a T; a
            // null child, or reaching the root without a match, gives null.
            var parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }
}
