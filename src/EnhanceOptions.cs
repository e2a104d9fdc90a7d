/*
 * Holds the user's chosen scan-enhancement switches plus brightness and contrast values.
 */
namespace WelsaTec.Scan {
 public sealed class EnhanceOptions{
  public bool Deskew;public bool CropWhite;public bool CleanBackground,Grayscale,BlackWhite,RemovePunchHoles,RemoveBorders,Descreen;
  public int Brightness,Contrast;
 }
}
