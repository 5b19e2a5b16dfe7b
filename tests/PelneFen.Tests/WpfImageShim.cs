// Test-side shim: src/Models/AdUnit.cs holds a WPF image, and WPF does not exist on the tests'
// runtime. This empty type lets the ad-unit model and the services that use it compile here; no
// test touches the image.
namespace System.Windows.Media.Imaging;

public class BitmapImage
{
}
