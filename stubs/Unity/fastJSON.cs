// Stand-in for the fastJSON library, which no registry serves: hands on to LitJson.
namespace fastJSON {
	public class JSON {
		public static readonly JSON Instance = new JSON();

		public T ToObject<T>(string json) {
			return LitJson.JsonMapper.ToObject<T>(json);
		}
	}
}
