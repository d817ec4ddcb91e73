/*
 * Volume panel that colors the volume number by slider level and, on release, unmutes the renderer
 * if it is muted and sets its volume to the slider value rounded up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MediaController.ViewModels;

namespace MediaController
{
  public partial class soundSettingPanel : UserControl
  {
    public soundSettingPanel()
    {
      InitializeComponent();
      // Hooked after InitializeComponent, because the slider exists only once the XAML is loaded.
      slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(slider_ValueChanged);
    }

    void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      
      // Values above about 90.5 turn red, above about 80.5 turn amber, and all lower values turn
      // green.
      if (slider.Value > 90.499999)
      {
        VolumeNumber.Foreground = new SolidColorBrush(Color.FromArgb(255, 240, 0, 0));

      }    
      else if (slider.Value > 80.499999)  
      {
        VolumeNumber.Foreground = new SolidColorBrush(Color.FromArgb(255, 242, 177, 0));

      }      
      else VolumeNumber.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 240, 6));
    }
    
    void slider_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      var vm = this.DataContext as RendererViewModel;
      if (vm != null && vm.GetMute()) vm.SetMute(false);      
      SetVolume(((Slider)sender).Value);
    }

    void SetVolume(double value)
    {
      var vm = this.DataContext as RendererViewModel;
      // Rounds up, e.g. 42.1 sends 43; nothing is sent without a RendererViewModel data context.
      if (vm != null)
        vm.Volume = Math.Ceiling(value);
    }

  }
}
