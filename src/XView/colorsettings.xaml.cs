/*
 * Provides a window for editing the public static colors of MVVM.TriangleColors. The constructor
 * reflects over that type and keeps only the members tagged with ElementNameAttribute. It puts
 * their display names into the combo box and name-and-brush rows into Colors. Picking a row in the
 * list selects the same name in the combo. The combo selection loads that field's color into the
 * picker. A picker change writes the color straight back into the static field by reflection and
 * swaps the brush on the matching row, so the list shows the new value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace XView
{
    /// <summary>
    ///   Логика взаимодействия для ColorSettings.xaml
    /// </summary>
    public partial class ColorSettings : Window
    {
        /// <summary>
        /// Attribute names in member order; this is the combo box's item source, so its
        /// SelectedItem is a plain string.
        /// </summary>
        private List<string>                        _names;
        /// <summary>
        /// Empty until the combo box picks a name; the picker handler ignores changes while it is
        /// empty.
        /// </summary>
        private string                              _currentName;
        private ObservableCollection<SettingColor>  _colors;

        public ColorSettings()
        {
            InitializeComponent();
            Colors = new ObservableCollection<SettingColor>();
            _names = new List<string>();
            
            foreach (var mInfo in typeof(MVVM.TriangleColors).GetMembers())
            {
                if (!(Attribute.GetCustomAttribute(mInfo, typeof(TypeLib.GraphEn.Items.Attributes.ElementNameAttribute))
                        is TypeLib.GraphEn.Items.Attributes.ElementNameAttribute nameAttribute))
                    continue;
                
                _names.Add(nameAttribute.Name);
                Colors.Add(new SettingColor()
                {
                    TName = nameAttribute.Name,
                    TColor = new SolidColorBrush((Color) typeof(MVVM.TriangleColors).GetField(mInfo.Name)?.GetValue(null))
                });
            }

            _currentName                   = string.Empty;
            colorsComboBox.ItemsSource = _names;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<SettingColor> Colors
        {
            get => _colors;
            set
            {
                _colors = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Colors)));
            }
        }
        
        private void CurrentColor_Control_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
        {
            if (e == null) return;
            // Ignores picker changes made before any name is chosen, or when the picker is
            // cleared.
            if (string.IsNullOrEmpty(_currentName) || !currentColor_Control.SelectedColor.HasValue)
                return;

            var finfo = GetField(_currentName);
            if (finfo == null) return;
            // Passes a null target because the field is static.
            finfo.SetValue(null, currentColor_Control.SelectedColor);

            // Updates only the first row with the chosen name; replacing the brush raises TColor's
            // change notice, so the list redraws.
            for (int i = 0; i < Colors.Count; i++)
            {
                if (Colors[i].TName != _currentName) continue;
            
                Colors[i].TColor = new SolidColorBrush(currentColor_Control.SelectedColor.Value);
                return;
            }
        }

        private void ColorsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null here and ends the handler.
            _currentName = (string) (colorsComboBox.SelectedItem);
            if (string.IsNullOrEmpty(_currentName)) return;

            var finfo = GetField(_currentName);
            if (finfo == null) return;

            // Setting the picker can raise SelectedColorChanged, which writes the same color back
            // to the field and the row.
            currentColor_Control.SelectedColor = (Color) finfo.GetValue(null);
        }

        private void CurrentColorsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(CurrentColorsListBox.SelectedItem is SettingColor selected)) return;
            // Goes through the combo box so that its selection handler loads the picker.
            colorsComboBox.SelectedItem = selected.TName;
        }

        /// <summary>
        /// Repeats the constructor's scan and returns the first field whose attribute name matches
        /// exactly, or null when none does.
        /// </summary>
        private FieldInfo GetField(string attrib)
        {
            foreach (var mInfo in typeof(MVVM.TriangleColors).GetMembers())
            {
                if (Attribute.GetCustomAttribute(mInfo, typeof(TypeLib.GraphEn.Items.Attributes.ElementNameAttribute))
                        is TypeLib.GraphEn.Items.Attributes.ElementNameAttribute nameAttribute && nameAttribute.Name == attrib)
                    return typeof(MVVM.TriangleColors).GetField(mInfo.Name);

            }
            return null;
        }

        /// <summary>
        /// One list row, holding a display name and a brush; each setter raises a change notice so
        /// bound items refresh.
        /// </summary>
        public class SettingColor : INotifyPropertyChanged
        {
            private string      _tName;
            private Brush       _tColor;
            
            public SettingColor()
            {
                TName = string.Empty;
                // Starts with an empty brush; the constructor's initializer replaces it with the
                // field's color.
                TColor = new SolidColorBrush();
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public string TName
            {
                get => _tName;
                set
                {
                    _tName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TName)));
                }
            }
            public Brush TColor
            {
                get => _tColor;
                set
                {
                    _tColor = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TColor)));
                }
            }
        }
    }
}
