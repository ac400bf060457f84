/*
 * Turns a tree of ProfileGroup roots into a depth-first flat list that the ComboBox actually
 * binds, recording each node's depth so item containers can be indented, and non-selectable groups
 * shown bold and disabled. Assigning the roots to ItemsSource starts the flattening, which then
 * assigns the flat list back to ItemsSource. SelectionMade fires only for selectable items picked
 * by the user. Search walks the kept roots, not the flat list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VDownloaderUI.Controls
{
    /// <summary>
    /// A ComboBox over a tree of ProfileGroup: each group is shown with its children indented
    /// under it, and only IsSelectable items can be picked.
    /// </summary>
    public class HierarchicalComboBox : ComboBox
    {
        private readonly Dictionary<ProfileGroup, int> depths = new Dictionary<ProfileGroup, int>();
        private IEnumerable roots = new ProfileGroup[0];
        private List<ProfileGroup> flat;

        /// <summary>
        /// Raised when the user picks an item, not when code sets SelectedItem.
        /// </summary>
        public event EventHandler SelectionMade;

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            // The flat list comes back through here when it is assigned below; the reference check
            // sends it, and null, to the base instead of flattening again.
            if (newValue != null && newValue != flat)
            {
                roots = newValue;
                depths.Clear();
                flat = new List<ProfileGroup>();
                // Roots that aren't ProfileGroup are dropped.
                Flatten(newValue.OfType<ProfileGroup>(), 0);
                ItemsSource = flat;
                return;
            }
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        /// <summary>
        /// Parents come before their children: root A with children B and C gives A at depth 0,
        /// then B and C at depth 1.
        /// </summary>
        private void Flatten(IEnumerable<ProfileGroup> groups, int depth)
        {
            foreach (ProfileGroup group in groups)
            {
                depths[group] = depth;
                flat.Add(group);
                Flatten(group.Children, depth + 1);
            }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ProfileGroup group = item as ProfileGroup;
            ComboBoxItem container = element as ComboBoxItem;
            if (group == null || container == null) return;
            int depth;
            depths.TryGetValue(group, out depth);
            // Each level adds 16 to the left padding, so depth 2 gives 36.
            container.Padding = new Thickness(4 + 16 * depth, 2, 4, 2);
            container.IsEnabled = group.IsSelectable;
            container.FontWeight = group.IsSelectable ? FontWeights.Normal : FontWeights.Bold;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            ProfileGroup group = SelectedItem as ProfileGroup;
            // An open drop-down or keyboard focus marks a user's pick; a SelectedItem set from
            // code while neither holds raises nothing.
            if (group != null && group.IsSelectable && (IsDropDownOpen || IsKeyboardFocusWithin) && SelectionMade != null)
                SelectionMade(this, EventArgs.Empty);
        }

        /// <summary>
        /// The group whose Identity is given, anywhere in the tree; null when there is none.
        /// </summary>
        public ProfileGroup Search(string identity)
        {
            return Find(roots.OfType<ProfileGroup>(), identity);
        }

        /// <summary>
        /// Searches depth-first, parents before children, so when identities repeat the first one
        /// in that order wins.
        /// </summary>
        private static ProfileGroup Find(IEnumerable<ProfileGroup> groups, string identity)
        {
            foreach (ProfileGroup group in groups)
            {
                if (group.Identity == identity) return group;
                ProfileGroup found = Find(group.Children, identity);
                if (found != null) return found;
            }
            return null;
        }
    }
}
