/*
 * Playhead slider control that suspends renderer position updates while the user holds the slider
 * and, on release, seeks the current track to the slider value rounded up.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MediaController.ViewModels;

namespace MediaController
{
  public partial class playHeadControl : UserControl
  {
    public playHeadControl()
    {
      if (!DesignerProperties.GetIsInDesignMode(this))
      {
        InitializeComponent();
      }
    }
    
    void playhead_slider_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {      
      this.SeekPosition( ( (Slider)sender).Value);
    }

    /// <summary>
    /// Rounds up, e.g. 12.3 becomes 13; updates are re-enabled only after the new position is
    /// applied, and nothing happens without a RendererViewModel data context.
    /// </summary>
    void SeekPosition(double value)
    {
      var vm = this.DataContext as RendererViewModel;
      if (vm != null)
      {
        vm.CurrentTrack.CurrentPosition.PositionView = Math.Ceiling(value);
        vm.CurrentTrack.CurrentPosition.ApplyPositionChange();
        vm.DisableTrackPositionUpdates(false);
      }
    }

    void playhead_slider_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      var vm = this.DataContext as RendererViewModel;
      if (vm != null)
        vm.DisableTrackPositionUpdates(true);      
    }
  }
}
