using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace ZallaRex
{
    public static class Extensions
    {
        /// <summary>
        /// Grows the list with new items or cuts it down to the given size.
        /// </summary>
        public static void Resize<T>(this List<T> list, int size) where T : new()
        {
            if (size < list.Count)
            {
                list.RemoveRange(size, list.Count - size);
            }
            while (list.Count < size)
            {
                list.Add(new T());
            }
        }

        private static readonly Action EmptyDelegate = delegate { };

        /// <summary>
        /// Lets the pending render of the element happen now.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
