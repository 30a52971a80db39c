/*
 * A mutable holder for the latest update-check result. The constructor sets every string to empty
 * and LastUpdateCheck to DateTime.MinValue, which marks that no check has been recorded.
 */
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Service.Model;

public class UpdateCheckInfoModel : IUpdateCheckInfo
{
    public UpdateCheckInfoModel()
    {
        this.DownloadVersion = this.DownloadUrl = this.Symbol = this.Color = this.Info = string.Empty;
        this.LastUpdateCheck = DateTime.MinValue;
    }
    
    public string DownloadVersion { get; set; }
    public string DownloadUrl { get; set; }
    public DateTime LastUpdateCheck { get; set; }
    public string Symbol { get; set; }
    public string Color { get; set; }
    public string Info { get; set; }
}
