using LorraTix.ViewModels;
using System.Collections.Concurrent;

namespace LorraTix;

public partial class CameraPage: IDisposable       
{
       
  private  readonly GalleryPage _galleryPage;
  private readonly Repository.IRepoDb<Models.VideoMetadata> _videoRepo;
  private readonly Repository.IRepoDb<Models.ImageMetadata> _imageRepo;
  private readonly Repository.IRepoDb<Models.FileMetadata> _fileRepo;
  public List<ZoomPreset> ZoomPresets { get; } = [];
  public ViewModels.ZoomPreset? SelectedPreset { get; set; }
  /// <summary>
  /// Entries carry the leading dot, the form Path.GetExtension returns.
  /// </summary>
  private readonly List<string> _imageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp"];
  private readonly List<string> _videoExtensions = [".mp4", ".mov", ".avi"];
 
  /// <summary>
  /// Bounded to two frames, so Add blocks the producer while two are still waiting instead of
  /// letting frames pile up.
  /// </summary>
  private readonly BlockingCollection< (byte[] Data, int Width , int Height) > _bitmapQueue = new (2);
  private readonly CancellationTokenSource _cts = new();
 
  
    public CameraPage()
    {
    this.InitializeComponent();
    _galleryPage = App.Current.Services.GetRequiredService<GalleryPage>();
    _videoRepo = App.Current.Services.GetRequiredService<Repository.IRepoDb<Models.VideoMetadata>>();
    _imageRepo = App.Current.Services.GetRequiredService<Repository.IRepoDb<Models.ImageMetadata>>();
    _fileRepo = App.Current.Services.GetRequiredService<Repository.IRepoDb<Models.FileMetadata>>();
    // Replaces the empty list from the initializer; a getter-only property can still be assigned
    // here in the constructor.
    ZoomPresets = [new ZoomPreset {Label= "0.5x",TargetZoom= 0.5f },new ZoomPreset { Label = "1x", TargetZoom = 1.0f  }, new ZoomPreset { Label = "3x", TargetZoom = 3.0f }, new ZoomPreset{Label = "5x", TargetZoom= 5.0f}, new ZoomPreset { Label="10x",TargetZoom = 10.0f}];

    // Read once at construction, so the label does not follow later changes.
    DepositLabel.Text = $"{CameraHttpServer.CirculationInfo}";
   
  }

}
