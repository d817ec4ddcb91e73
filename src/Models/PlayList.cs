/*
 * Playlist model class with only an empty constructor, carrying no state.
 */
using System.Windows;


namespace MediaController.Models
{
  public class PlayList 
  {
    public PlayList()
    {
    }
  }

}
