/*
 * Holds one server discovery reply, built by deserializing a UDP payload in ServerSelect.
 */
namespace DuinoClient
{
	public class ResponseMessage
	{
		public ResponseMessage ()
		{
		}

		public string PathPrefix { get; set; }
		public string Description { get; set; }
		public string IPAddress { get; set; }
		public int IPPort { get; set; }
	}
}
