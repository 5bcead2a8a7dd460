// Stand-in for Arction LightningChart titles: hold text and visibility.
namespace Arction.Wpf.Charting.Titles
{
    public class ChartTitle
    {
        public string Text { get; set; } = "";
        public bool Visible { get; set; } = true;
    }
}
