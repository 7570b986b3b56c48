namespace DravaFen.Services
{
    /// <summary>
    /// The product that this build of the program is: its SKU and its title.
    /// </summary>
    public partial class SKUService
    {
        public static string Sku { get; } = "dvro";

        public static string ApplicationTitle { get; } = "SoldeNia DVR+O";
    }
}
