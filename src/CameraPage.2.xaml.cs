namespace LorraTix;

using System;
using System.IO;

using Camera.MAUI;
using Camera.MAUI.ZXingHelper;

using Macross.Json.Extensions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using Telerik.Blazor.Components;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

using Path = System.IO.Path;



using CommunityToolkit.Maui.Storage;

public partial class CameraPage : ContentPage, IDisposable
{
    private sealed partial class ee
    {
    }
}
