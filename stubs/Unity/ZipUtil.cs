// Stand-in for the engine plug-in's ZipUtil: hands on to System.IO.Compression.
public class ZipUtil {
	public static void Unzip(string zipFilePath, string location) {
		System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, location, true);
	}
}
