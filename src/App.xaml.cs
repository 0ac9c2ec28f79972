using System.Windows;
using GuitarTrainerGUI;
using GuitarTrainerGUI.ViewModels;

namespace GuitarTrainerGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
