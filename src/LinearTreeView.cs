using System.Windows.Forms;

namespace TalleZa.Packages.Dispatch
{
  /// <summary>
  /// Plain tree view that drops erase-background messages before they reach the base window
  /// procedure.
  /// </summary>
  public class LinearTreeView : TreeView
  {
    public LinearTreeView() 
    {
    }

    protected override void OnPaintBackground(PaintEventArgs pevent) {
      base.OnPaintBackground(pevent);
    }

    protected override void WndProc(ref Message m) {
      switch (m.Msg) {
      // The message is returned without being passed on, so the background is not erased.
      case 0x0014: // ignore the erase background messages (they flicker the UI)
        return;
      }

      base.WndProc(ref m);
    }

  }
}
