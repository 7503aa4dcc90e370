using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydavio {
/// <summary>
/// The product mark in the window's accent colour, square and centred in whatever size it is given.
/// </summary>
public sealed class BrandMark : Control {
 public BrandMark(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);}
 protected override void OnPaint(PaintEventArgs e){
  base.OnPaint(e);
  float side=Math.Min(ClientSize.Width,ClientSize.Height),stroke=side/9;if(side<8) return;
  var box=new RectangleF((ClientSize.Width-side)/2+stroke,(ClientSize.Height-side)/2+stroke,side-2*stroke,side-2*stroke);
  e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
  using(var pen=new Pen(Color.FromArgb(77,222,195),stroke){StartCap=LineCap.Round,EndCap=LineCap.Round})using(var brush=new SolidBrush(pen.Color)){
   e.Graphics.DrawArc(pen,box,45,270);
   e.Graphics.FillEllipse(brush,box.X+box.Width/2-stroke*1.2f,box.Y+box.Height/2-stroke*1.2f,stroke*2.4f,stroke*2.4f);
  }
 }
}
/// <summary>
/// A disabled button keeps its own colours, with the text dimmed instead of the system grey.
/// </summary>
public sealed class ReadableButton : Button {
 internal static Color Dim(Color fore,Color back){return Color.FromArgb((fore.R*3+back.R*2)/5,(fore.G*3+back.G*2)/5,(fore.B*3+back.B*2)/5);}
 protected override void OnPaint(PaintEventArgs e){
  if(Enabled){base.OnPaint(e);return;}
  e.Graphics.Clear(BackColor);
  if(FlatAppearance.BorderSize>0) using(var pen=new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
  TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Dim(ForeColor,BackColor),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
 }
}
/// <summary>
/// A disabled check box draws its box and text in its own ForeColor, dimmed.
/// </summary>
public sealed class ReadableCheckBox : CheckBox {
 protected override void OnPaint(PaintEventArgs e){
  if(Enabled){base.OnPaint(e);return;}
  var color=ReadableButton.Dim(ForeColor,BackColor);int box=Math.Min(13,Height-2),top=(Height-box)/2;
  e.Graphics.Clear(BackColor);
  using(var pen=new Pen(color,1.5f)){
   e.Graphics.DrawRectangle(pen,1,top,box,box);
   if(Checked) e.Graphics.DrawLines(pen,new[]{new PointF(3.5f,top+box/2f),new PointF(1+box*0.42f,top+box-3.5f),new PointF(box-1.5f,top+3.5f)});
  }
  TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(box+6,0,Width-box-6,Height),color,TextFormatFlags.Left|TextFormatFlags.VerticalCenter);
 }
}
}
