/*
 * Shows the selected driver's components as a checklist, lets the user pick which to install, and
 * hands the picks to the driver before moving to the next page. The constructor builds one list
 * from vm.driver.components, with plain string header rows mixed in among ComponentListboxItem
 * rows; every handler skips those strings. Checking a box selects its row, and the selection
 * handler then fills the description and dependency panes. On Next, missing dependencies are
 * resolved through a dialog first, and only then are the checked components passed to
 * SetComponentsToInstall.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for components.xaml
    ///</summary>
    public partial class Components : PageBase
    {
        /// <summary>
        /// Holds the rows in display order: header strings and ComponentListboxItem objects. It is
        /// the ItemsSource of List, so it is the only place the check states live.
        /// </summary>
        ObservableCollection<object> items;
        public Components() : base()
        {
            this.InitializeComponent();

            vm.PageTitle = "选择组件";
            vm.PrevButtonVisible = true;
            vm.PrevButtonEnabled = true;
            vm.NextButtonVisible = true;
            vm.NextButtonEnabled = true;

            DependenciesWrap.Visibility = Visibility.Collapsed;

            items = new ObservableCollection<object>();
            // The page cannot be built without a driver, because every row comes from
            // vm.driver.components.
            if (vm.driver == null) {
                throw new Exception("No driver selected");
            }
            
            // Each header is added at most once, just before the first component of its kind.
            // Unknown components sort last in SortComponents, so they all fall under their header.
            // GFE components fall under theirs only if they are next to each other in the driver's
            // order.
            bool gfeHeaderShown = false;
            bool unknownHeaderShown = false;
            foreach (InstallableComponent component in vm.driver.components) {
                ComponentListboxItem item = new ComponentListboxItem(component);
                // Required components start checked here and start disabled in the
                // ComponentListboxItem constructor.
                if (component.Info.Required) {
                    item.IsChecked = true;
                }
                if (item.Data.Info.IsGfeComponent && !gfeHeaderShown) {
                    items.Add("GeForce Experience 组件");
                    gfeHeaderShown = true;
                }
                if (item.Data.Info.IsUnknownComponent && !unknownHeaderShown) {
                    items.Add("Unknown Components");
                    unknownHeaderShown = true;
                }
                items.Add(item);
            }

            List.ItemsSource = items;
        }

        /// <summary>
        /// Checks every component row. Nothing is unchecked.
        /// </summary>
        void ButtonAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                item.IsChecked = true;
            }
        }

        /// <summary>
        /// Each component ends up checked exactly when its name is in the list, by exact,
        /// case-sensitive match. Every other component, required ones included, is unchecked.
        /// </summary>
        void ButtonRecommended_Click(object sender, RoutedEventArgs e)
        {
            List<string> recommended = new List<string>() { "Display.Driver", "HDAudio", "PhysX" };
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                if (recommended.IndexOf(item.Data.Info.Name) != -1) {
                    item.IsChecked = true;
                } else {
                    item.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Works like the Recommended button, except that the list holds only the display driver,
        /// so every other row is unchecked.
        /// </summary>
        void ButtonMinimum_Click(object sender, RoutedEventArgs e)
        {
            List<string> minimum = new List<string>() { "Display.Driver" };
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                if (minimum.IndexOf(item.Data.Info.Name) != -1) {
                    item.IsChecked = true;
                } else {
                    item.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Turns a checkbox toggle into a row selection, so that List_SelectionChanged shows that
        /// component's description and dependencies. Toggles raised before the page has loaded are
        /// ignored.
        /// </summary>
        void List_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) {
                return;
            }
            // The event reaches the list from inside a row template. The CheckBox that raised it
            // carries the row object as its DataContext.
            CheckBox cb = e.OriginalSource as CheckBox;
            ComponentListboxItem item = cb.DataContext as ComponentListboxItem;
            InstallableComponent component = item.Data;
            // Find the same component's list item and select it to update the description and its dependencies
            foreach (object obj in List.Items) {
                ComponentListboxItem listItem = obj as ComponentListboxItem;
                if (listItem == null) {
                    continue;
                }
                if (listItem.Data == component) {
                    List.SelectedItem = listItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the selection off header rows, and for a component row fills the description and
        /// the dependency list.
        /// </summary>
        void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (List.SelectedItem == null) {
                return;
            }
            // Header row is not clickable
            if (List.SelectedItem is string) {
                // If the user clicks header H while row A is selected, RemovedItems[0] is A, so A
                // is selected again. That assignment re-enters this handler with A and redraws A's
                // panes. With no previous component row, the selection is cleared.
                if (e.RemovedItems.Count > 0 && !(e.RemovedItems[0] is string)) {
                    List.SelectedItem = e.RemovedItems[0];
                } else {
                    List.UnselectAll();
                }
                return;
            }

            ComponentListboxItem item = List.SelectedItem as ComponentListboxItem;
            
            // Description of component
            string hintXaml = item.Data.Info.Description;
            // The Span with the presentation namespace lets XamlReader.Parse accept inline markup
            // inside the description. The description must be well-formed XAML inline content, or
            // Parse throws.
            hintXaml = "<Span xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + hintXaml + "</Span>";
            // The old description is cleared first, so only one Inline is ever shown.
            Hint.Inlines.Clear();
            Hint.Inlines.Add(XamlReader.Parse(hintXaml) as Inline);

            // Dependencies of component
            if (item.Data.Info.Dependencies == null || item.Data.Info.Dependencies.Length == 0) {
                DependenciesWrap.Visibility = Visibility.Collapsed;
                // ItemsSource is still assigned while the pane is hidden, so the previous
                // component's dependencies do not stay bound.
                Dependencies.ItemsSource = item.Data.Info.Dependencies;
                return;
            }
            DependenciesWrap.Visibility = Visibility.Visible;
            Dependencies.ItemsSource = item.Data.Info.Dependencies;
        }

        /// <summary>
        /// Returns false only when the user cancels. Dependencies are matched by Name against every
        /// row. The dialog appears at most once: the first checked component with an unchecked
        /// dependency triggers it, and the answer decides for the whole list.
        /// </summary>
        bool ValidateDependencies()
        {
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                // Dependencies is never null for items built by GetComponentInfo, because both of
                // its branches build an array.
                if (item.IsChecked && item.Data.Info.Dependencies.Length > 0) {
                    foreach (InstallableComponent.COMPONENT_INFO dep in item.Data.Info.Dependencies) {
                        foreach (object obj2 in items) {
                            if (obj2 is string) {
                                continue;
                            }
                            ComponentListboxItem item2 = obj2 as ComponentListboxItem;
                            if (item2.Data.Info.Name == dep.Name && !item2.IsChecked) {
                                // Unselected dependency
                                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show("Some components you selected require other components to function properly.\n\nWould you like to install these components, too?", "Component dependencies", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                                if (result == System.Windows.Forms.DialogResult.Cancel) {
                                    // Cancel, stops here and returns false to not move on at all.
                                    return false;
                                } else if (result == System.Windows.Forms.DialogResult.No) {
                                    // No, returns true to move on but without fixing the dependencies.
                                    return true;
                                } else if (result == System.Windows.Forms.DialogResult.Yes) {
                                    // Yes, automatically fixes dependencies for you.
                                    FixDependencies();
                                    // Returns true to immediately move on.
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            // Returns true because there was nothing wrong.
            return true;
        }

        /// <summary>
        /// Makes one pass in list order and checks every unchecked dependency of each checked
        /// component. A component checked here has its own dependencies handled only if it comes
        /// after the component that needed it.
        /// </summary>
        void FixDependencies()
        {
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                if (item.IsChecked && item.Data.Info.Dependencies.Length > 0) {
                    foreach (InstallableComponent.COMPONENT_INFO dep in item.Data.Info.Dependencies) {
                        foreach (object obj2 in items) {
                            if (obj2 is string) {
                                continue;
                            }
                            ComponentListboxItem item2 = obj2 as ComponentListboxItem;
                            if (item2.Data.Info.Name == dep.Name && !item2.IsChecked) {
                                item2.IsChecked = true;
                            }
                        }
                    }
                }
            }
        }

        public override void ButtonPrev_Click()
        {
            vm.Navigate(ViewModel.State.Version);
        }

        public override void ButtonNext_Click()
        {
            // A false result means the user chose Cancel in the dependency dialog, so the page
            // stays put.
            if (!ValidateDependencies()) {
                return;
            }

            // Selected components keep their list order when they are handed to the driver.
            List<InstallableComponent> selectedComponents = new List<InstallableComponent>();
            foreach (object obj in items) {
                if (obj is string) {
                    continue;
                }
                ComponentListboxItem item = obj as ComponentListboxItem;
                if (item.IsChecked) {
                    selectedComponents.Add(item.Data);
                }
            }

            // The driver keeps this array for SelectFilesToCopy, which needs it before the Prepare
            // page starts copying.
            vm.driver.SetComponentsToInstall(selectedComponents.ToArray());
            vm.Navigate(ViewModel.State.Prepare);
        }

        public class ComponentListboxItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Change notifications go to PropertyChanged, so the row template's bindings follow
            /// these values.
            /// </summary>
            bool isChecked;
            bool isEnabled;
            string title;
            InstallableComponent data;

            public bool IsChecked {
                get {
                    return isChecked;
                }
                set {
                    // Setting the same value returns early, so an unchanged value raises no
                    // notification.
                    if (isChecked == value) {
                        return;
                    }
                    isChecked = value;
                    NotifyPropertyChanged("IsChecked");
                }
            }

            public bool IsEnabled {
                get {
                    return isEnabled;
                }
                set {
                    isEnabled = value;
                    NotifyPropertyChanged("IsEnabled");
                }
            }

            /// <summary>
            /// The displayed title gets a suffix for required components. ToString returns the
            /// plain title.
            /// </summary>
            public string Title {
                get {
                    string retTitle = title;
                    if (data.Info.Required) {
                        retTitle += " (必需)";
                    }
                    return retTitle;
                }
                set {
                    title = value;
                    NotifyPropertyChanged("Title");
                }
            }

            public InstallableComponent Data {
                get {
                    return data;
                }
                set {
                    data = value;
                    NotifyPropertyChanged("Data");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null) {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Copies the title from the component info. Required components start disabled.
            /// </summary>
            public ComponentListboxItem(InstallableComponent component)
            {
                data = component;
                title = data.Info.Title;
                isChecked = false;
                isEnabled = true;
                if (data.Info.Required) {
                    isEnabled = false;
                }
            }

            public override string ToString()
            {
                return title;
            }
        }
    }
}
