/*
 * Opens the main window in preview mode in its connected state, saves a snapshot, and checks the
 * file is a PNG matching the window's size.
 */
using System.Drawing;
using System.IO;
using Cydavio;
using Xunit;

public class WindowTests {
 [Fact] public void PreviewSnapshotWritesAPngOfTheWindow(){
  var file=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName()+".png");Size size;
  using(var window=new MainWindow(true)){window.PreviewState("connected");window.Snapshot(file);size=window.Size;}
  using(var image=Image.FromFile(file)){Assert.Equal(System.Drawing.Imaging.ImageFormat.Png,image.RawFormat);Assert.Equal(size,image.Size);}
 }
}
