using System.Windows;

namespace VltkControlCenter;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // LoadGroups also turns a legacy launcher_config.json into a group on first start.
        GroupList.ItemsSource = new Services.ProfileStore().LoadGroups();
    }
}
