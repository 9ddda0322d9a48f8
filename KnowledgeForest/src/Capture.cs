using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace KnowledgeForest {
  /// <summary>
  /// What one paste, drop or import brought in: its text, each image as the bytes of an encoded
  /// file, and the files that could not be read.
  /// </summary>
  internal sealed class Capture {
    public string Text {get;private set;}
    public readonly List<byte[]> Images=new List<byte[]>();
    public readonly List<string> Issues=new List<string>();
    public static bool Supports(IDataObject data) {
      return data!=null&&(data.GetDataPresent(DataFormats.UnicodeText)||data.GetDataPresent(DataFormats.FileDrop)||data.GetDataPresent(DataFormats.Bitmap));
    }
    public static Capture Read(IDataObject data) {
      var capture=new Capture();
      if(data==null)
        return capture;
      if(data.GetDataPresent(DataFormats.UnicodeText))
        capture.Text=data.GetData(DataFormats.UnicodeText) as string;
      if(data.GetDataPresent(DataFormats.FileDrop))
        capture.ReadFiles(data.GetData(DataFormats.FileDrop) as string[]??new string[0]);
      else if(data.GetDataPresent(DataFormats.Bitmap)&&data.GetData(DataFormats.Bitmap) is BitmapSource bitmap) {
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=new MemoryStream()) {
          encoder.Save(stream);
          capture.Images.Add(stream.ToArray());
        }
      }
      return capture;
    }
    public void ReadFiles(string[] paths) {
      foreach(var path in paths) {
        try {
          var bytes=File.ReadAllBytes(path);
          using(var stream=new MemoryStream(bytes))
            Decode(stream,64);
          Images.Add(bytes);
        } catch(Exception) {
          Issues.Add("无法作为图片读取："+Path.GetFileName(path));
        }
      }
    }
    public static BitmapImage Decode(Stream stream,int width) {
      var image=new BitmapImage();
      image.BeginInit();
      // OnLoad reads the whole stream now, so the caller may close it at once.
      image.CacheOption=BitmapCacheOption.OnLoad;
      image.DecodePixelWidth=width;
      image.StreamSource=stream;
      image.EndInit();
      image.Freeze();
      return image;
    }
  }
}
