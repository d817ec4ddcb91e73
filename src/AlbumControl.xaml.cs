/*
 * Album user control whose XAML layout is loaded only at run time, never inside the visual
 * designer.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace MediaController
{
  public partial class albumControl : UserControl
  {

    public albumControl()
    {
      if (!DesignerProperties.GetIsInDesignMode(this))
      {
        InitializeComponent();
      }
    }    
  }

}
