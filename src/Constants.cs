public class Constants {
	public static int CURRENT_LANGUAGE = 1; // lang_id sent to the web service
	public static string DDE_CLASS = "com.dde.DDE"; // the DDE plug-in's Java class
}
