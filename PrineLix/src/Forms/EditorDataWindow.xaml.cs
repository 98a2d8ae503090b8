using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using PrineLix.Clasess;

namespace PrineLix.Forms
{
    /// <summary>
    /// Interaction logic for EditorDataWindow.xaml
    /// </summary>
    public partial class EditorDataWindow : Window
    {
        /// <summary>
        /// Tree node for a group entry and its child values. Children keep the full group key so
        /// that removal can find the source entry.
        /// </summary>
        class ItemList : INotifyPropertyChanged
        {
            string mName;
            string mKey;
            object mValue;
            ObservableCollection<ItemList> mItems;

            public string Name
            {
                get
                {
                    return mName;
                }

                set
                {
                    mName = value;
                    NotifyPropertyChanged();
                }
            }

            public object Value
            {
                get
                {
                    return mValue;
                }

                set
                {
                    mValue = value;
                    NotifyPropertyChanged();
                }
            }

            public bool? IsChecked
            {
                get
                {
                    return mIsChecked;
                }

                set
                {
                    mIsChecked = value;
                    NotifyPropertyChanged();
                }
            }

            public ObservableCollection<ItemList> Items
            {
                get
                {
                    return mItems;
                }

                set
                {
                    mItems = value;
                    NotifyPropertyChanged();
                }
            }

            public string Key
            {
                get
                {
                    return mKey;
                }

                set
                {
                    mKey = value;
                    NotifyPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The default empty name signals that all properties have changed, so bindings refresh
            /// every value.
            /// </summary>
            private void NotifyPropertyChanged(string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            bool? mIsChecked = false;
        }
        Dictionary<string, object> editorData = new Dictionary<string, object>();
        Tools tools = new Tools();

        public EditorDataWindow(Window _owner)
        {
            this.Owner = _owner;
            InitializeComponent();
        }

        internal UserInfo SelectedUser { get; set; }

        private string editorDataPath { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            if (SelectedUser != null)
            {
                editorDataPath = SelectedUser.EditorDataPath;
                // The last argument is the skip threshold: only groups with more than one child
                // are shown.
                LoadEditorData(editorDataPath, MetaData.Settings.EditorDataName, 1);
            }
            else
                MessageBox.Show("Выберите файл, через меню \"Файл\"", "Без паники", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Keys have the form "Type$Name$...". "D" holds a dictionary of dictionaries and "ACL" a
        /// list of strings; keys without '$' are skipped.
        /// </summary>
        private void LoadEditorData(string _editorDataPath, string _editorDataName, int _skip)
        {
            var itemLists = new ObservableCollection<ItemList>();
            editorData = tools.GetEditorData(_editorDataPath, _editorDataName);

            foreach (var item in editorData)
            {
                var keyParts = item.Key.Split('$');
                if (keyParts.Length > 1)
                {
                    var itemList = new ItemList()
                    {
                        Name = keyParts[1],
                        Key = item.Key,
                        Items = new ObservableCollection<ItemList>()
                    };
                    if (keyParts[0] == "D")
                    {
                        var dictItems = item.Value as Dictionary<string, Dictionary<string, string>>;
                        if (dictItems != null)
                        {
                            foreach (var dictItem in dictItems)
                            {
                                string name = dictItem.Key;
                                if (item.Key.Contains('$'))
                                {
                                    name = string.Empty;
                                    // The last key segment picks the naming rule; for a key "D$X"
                                    // the segment is "X".
                                    switch (item.Key.Split('$').Last())
                                    {
                                        case "Address":
                                            try
                                            {
                                                foreach (var valueItem in dictItem.Value)
                                                {
                                                    // Uses the text between "<!--" and "-->" as the
                                                    // label, so "<!--Home-->" gives "Home". A missing
                                                    // "-->" makes Substring throw, which is logged.
                                                    if (valueItem.Value.StartsWith("<!--"))
                                                        name += valueItem.Value.Substring(4, valueItem.Value.IndexOf("-->") - 4);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Current?.AddToLog(LogLevel.Error, ex);
                                            }

                                            // Falls back to names built from the values, then to
                                            // the raw key.
                                            if (string.IsNullOrWhiteSpace(name))
                                                name += CreatePropName(dictItem);
                                            break;
                                        default:
                                            name += CreatePropName(dictItem);
                                            break;
                                    }
                                    if (string.IsNullOrWhiteSpace(name))
                                        name = dictItem.Key;
                                }

                                var itemItems = new ItemList()
                                {
                                    Value = dictItem,
                                    Name = name.Trim(),
                                    Key = item.Key
                                };


                                itemList.Items.Add(itemItems);
                            }
                        }
                    }
                    else if (keyParts[0] == "ACL")
                    {
                        var listItems = item.Value as List<string>;
                        if (listItems != null)
                        {
                            foreach (var listItem in listItems)
                            {
                                var itemItems = new ItemList()
                                {
                                    Value = listItem,
                                    Name = listItem,
                                    Key = item.Key
                                };
                                itemList.Items.Add(itemItems);
                            }
                        }
                    }
                    // A group at or under the threshold is left out, so single-value groups are
                    // hidden.
                    if (itemList.Items.Count > _skip)
                        itemLists.Add(itemList);
                }
            }
            ShowData(itemLists);

        }

        private string CreatePropName(KeyValuePair<string, Dictionary<string, string>> l_dictItem)
        {
            string name = string.Empty;
            try
            {
                foreach (var valueItem in l_dictItem.Value)
                {
                    // Splitting on "><" breaks an XML-like string into fragments; at most nine of
                    // them are used for the name.
                    var values = valueItem.Value.Split(new string[] { "><" }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length > 8)
                        name += CreatePropName(values, 9);
                    else
                        name += CreatePropName(values, values.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Current?.AddToLog(LogLevel.Error, ex);
            }

            return name;
        }

        /// <summary>
        /// Adds the inner text of each fragment. For "a&gt;Text&lt;/a", ind is 2, so "Text " is
        /// added. Fragments without '&gt;' are added whole unless they contain "Param".
        /// </summary>
        private string CreatePropName(string[] _params, int _count)
        {
            string name = string.Empty;
            for (int i = 0; i < _count; i++)
            {
                var value = _params[i];
                int ind = value.LastIndexOf('>') + 1;
                if (ind > 0)
                    name += value.Substring(ind, value.LastIndexOf('<') - ind) + " ";
                else if (!value.Contains("Param"))
                    name += value;
            }
            return name;
        }


        private void ShowData(ObservableCollection<ItemList> _itemLists)
        {
            lbItems.DataContext = _itemLists;
        }

        private void MenuItemOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.DefaultExt = ".json";
            openFileDlg.FileName = "editor";
            openFileDlg.Filter = "Editor Files|*.json";

            Nullable<bool> result = openFileDlg.ShowDialog();
            if (result != true)
                return;
            // Later saves go to the folder of the chosen file.
            editorDataPath = System.IO.Path.GetDirectoryName(openFileDlg.FileName);
            string editorDataname = System.IO.Path.GetFileName(openFileDlg.FileName);
            LoadEditorData(editorDataPath, editorDataname, 1);
        }

        private void MenuItemInfo_Click(object sender, RoutedEventArgs e)
        {

        }

        private void lbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            listTopics.DataContext = (lbItems.SelectedItem as ItemList)?.Items;
        }

        private void btRemove_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected values from the loaded data first and writes the file only when
            // every removal succeeded.
            var selectedItems = listTopics.SelectedItems;
            var result = true;
            foreach (ItemList item in selectedItems)
            {
                var listValues = editorData[item.Key] as List<string>;
                if (listValues != null)
                {
                    result &= listValues.Remove((string)item.Value);
                }
                else
                {
                    var dictValues = editorData[item.Key] as Dictionary<string, Dictionary<string, string>>;
                    if (dictValues != null)
                    {
                        // The pattern match takes the dictionary key out of the stored
                        // KeyValuePair.
                        if (item.Value is KeyValuePair<string, Dictionary<string, string>> pair)
                            result &= dictValues.Remove(pair.Key);
                        else
                            result = false;
                    }
                }
            }
            if (result)
            {
                tools.SaveEditorData(editorDataPath, editorData);
                // SelectedItems shrinks when an item leaves the bound collection, so i is stepped
                // back to read the same index again.
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    var item = selectedItems[i] as ItemList;
                    if (item != null)
                    {
                        (lbItems.SelectedItem as ItemList).Items.Remove(item);
                        i--;
                    }
                }
            }
            else
            {
                MessageBox.Show("Не удается удалить одно или несколько значений", "Ой");
            }
        }
    }
}
