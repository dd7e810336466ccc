namespace GarviTor.WPF.DragDrop
{
  /// <summary>
  /// Interface for file drag-drop target
  /// </summary>
  public interface IFileDragDropTarget
  {
    /// <summary>
    /// Called when a drag drop occurs with file/path information
    /// </summary>
    /// <param name="sender">
    /// Object sending the request
    /// </param>
    /// <param name="filePaths">Array of path details being dragged</param>
    void OnFileDrop(object sender, string[] filePaths);
  }
}
