using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaRex
{
    /// <summary>
    /// Setting the attached property to true on a ListBoxItem makes it scroll into view when
    /// selected and stores it in Global.ListBoxItem.
    /// </summary>
    public static class ListBoxBehavior
    {
        // Using a DependencyProperty as the backing store for IsBroughtIntoViewWhenSelected.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsBroughtIntoViewWhenSelectedProperty =
            DependencyProperty.RegisterAttached("IsBroughtIntoViewWhenSelected", typeof(bool), typeof(ListBoxBehavior),
                new UIPropertyMetadata(false, OnIsBroughtIntoViewWhenSelectedChanged));

        public static bool GetIsBroughtIntoViewWhenSelected(ListBoxItem ListBoxItem)
        {
            return (bool)ListBoxItem.GetValue(IsBroughtIntoViewWhenSelectedProperty);
        }

        public static void SetIsBroughtIntoViewWhenSelected(ListBoxItem ListBoxItem, bool value)
        {
            ListBoxItem.SetValue(IsBroughtIntoViewWhenSelectedProperty, value);
        }

        static void OnIsBroughtIntoViewWhenSelectedChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            ListBoxItem item = depObj as ListBoxItem;
            if (item == null)
                return;

            // The changed callback fires only on an actual value change, so true subscribes once
            // and false removes that one handler.
            if (e.NewValue is bool == false)
                return;

            if ((bool)e.NewValue)
                item.Selected += OnListBoxItemSelected;
            else
                item.Selected -= OnListBoxItemSelected;
        }

        static void OnListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            // Only react to the Selected event raised by the ListBoxItem
            // whose IsSelected property was modified. Ignore all ancestors
            // who are merely reporting that a descendent's Selected fired.
            if (!Object.ReferenceEquals(sender, e.OriginalSource))
                return;

            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                item.BringIntoView();
                // This is set only for the item whose own selection changed, after it is scrolled
                // into view.
                Global.ListBoxItem = item;
            }
        }
    }
}
