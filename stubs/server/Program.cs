// Stand-in for the app's web service: answers its requests by path, whatever host they name, from
// data/ (the catalogue and the models' folders) and what it keeps in memory (devices, activations).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
string data = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
Subject[] catalogue = JsonSerializer.Deserialize<Subject[]>(File.ReadAllText(Path.Combine(data, "catalogue.json")));
ConcurrentDictionary<string, int> devices = new();
ConcurrentDictionary<int, bool> activated = new();

IResult Error(string msg) => Results.Json(new { code = 1, msg });
bool Known(HttpRequest r, out int digiId) => int.TryParse(r.Form["digi_id"], out digiId) && devices.Values.Contains(digiId);

app.Use(async (ctx, next) => {
	IFormCollection form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
	Console.WriteLine($"service: {ctx.Request.Method} {ctx.Request.Path} {string.Join("&", form?.Select(f => f.Key + "=" + f.Value) ?? [])}");
	await next();
});

app.MapPost("/digi/get_credentials.php", (HttpRequest r) => {
	lock (devices) return devices.GetOrAdd(r.Form["device_id"], _ => devices.Count + 1).ToString();
});

app.MapPost("/digi/get_digi_subjects.php", (HttpRequest r) => !Known(r, out int digiId) ? Error("Unknown device!")
	: Results.Json(new { purchased = activated.ContainsKey(digiId), subjects = catalogue.Select(s => new { s.subject_id, s.subject_name }) }));

app.MapPost("/digi/get_digi_models.php", (HttpRequest r) =>
	catalogue.FirstOrDefault(s => s.subject_id.ToString() == r.Form["subject_id"]) is Subject s
		? Results.Json(s with { models = s.models.Select(m => m with { url = $"http://{r.Host}/models/{m.model_name}.zip" }).ToArray() })
		: Error("Unknown subject!"));

app.MapPost("/digi/digi_activity.php", () => "OK");
app.MapPost("/digi/digiapp_purchase_attempts.php", () => "OK");

app.MapPost("/digi/digiapp_act_n.php", (HttpRequest r) => {
	if (r.Form["activate"] != "yes" || !Known(r, out int digiId)) return Error("Unknown device!");
	activated[digiId] = true;
	return Results.Text("ACTIVATED");
});

// the model's folder, zipped on request
app.MapGet("/models/{name}.zip", (string name) => {
	string dir = Path.Combine(data, "models", name);
	if (!Directory.Exists(dir)) return Results.NotFound();
	MemoryStream zip = new();
	ZipFile.CreateFromDirectory(dir, zip);
	return Results.File(zip.ToArray(), "application/zip");
});

app.Run();

record Model(int model_id, string model_name, string title, string description, string url, bool is_animated);
record Subject(int subject_id, string subject_name, Model[] models);
