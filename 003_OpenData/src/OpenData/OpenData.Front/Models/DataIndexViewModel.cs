namespace OpenData.Front.Models
{
    public class DataIndexViewModel
    {
    }
}
