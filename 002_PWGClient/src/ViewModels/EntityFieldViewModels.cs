using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Tabula;

namespace PWGClient.ViewModels
{
    // what Views/EntityFieldView shows: one field, with a label or a "Disable" button running Delete
    public class EntityFieldViewModel : BasePropertyChanged
    {
        public string Name { get; set; }
        public ICommand Delete { get; set; }
        public bool ShowHeader { get; set; }
        public bool IsValueLabelVisible { get; set; }
        public string ValueText { get; set; }
        public IBrush ParentGroupBackgroundColor { get; set; }
    }

    // what Views/EntityFieldGroupView shows: a group header that folds the group's fields
    public class EntityFieldGroupViewModel : BasePropertyChanged
    {
        public string Name { get; set; }
        public bool ShowHeader { get; set; }
        public ObservableCollection<object> GroupFields { get; set; } = new ObservableCollection<object>();
        public object ContentDataModel { get; set; }

        bool _are_fields_expanded = true;
        public bool AreFieldsExpanded
        {
            get { return _are_fields_expanded; }
            set
            {
                _are_fields_expanded = value;
                RaisePropertyChanged(nameof(AreFieldsExpanded));
            }
        }
    }
}
