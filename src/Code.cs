/*
 * Plain data holder pairing an integer code type with barcode and name strings, without
 * validation.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class Code
    {
        public int CodeType { get; set; }
        public string Barcode { get; set; }
        public string Name { get; set; }
    }
}
