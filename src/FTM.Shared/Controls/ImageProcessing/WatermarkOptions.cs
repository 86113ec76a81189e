namespace FTM.Shared.Controls.ImageProcessing
{
    /// <summary>The text a watermark writes on a picture.</summary>
    public class WatermarkOptions
    {
        public string Text { get; set; }
    }
}
