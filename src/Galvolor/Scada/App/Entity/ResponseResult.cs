/*
 * Wraps a reply in a numeric code and a message, with a payload of any type T.
 */
namespace Galvolor.Scada.App.Entity
{
    public class ResponseResult<T>
    {
        public int code { get; set; }
        public string message { get; set; }
        public T Data { get; set; }
    }
}
