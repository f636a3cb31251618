// Stands in for a FenmeTor Box server, which can't be had here: it serves only the health check
// that BoxVerifier asks for and a plain page for the browser panel. Start it over HTTPS with the
// development certificate, for example with --urls https://localhost:5443.
var app = WebApplication.Create(args);

app.MapGet("/health", () => Results.Json(new { ok = true, service = "fenmetor" }));
app.MapGet("/", () => Results.Content(
    """
    <!DOCTYPE html>
    <html lang="ru">
    <head><meta charset="utf-8"><title>FenmeTor Box</title></head>
    <body>
        <h1>FenmeTor Box</h1>
        <p><a href="/health">Проверка состояния</a> (тот же Box)</p>
        <p><a href="https://example.org/">Другой сайт</a> (откроется в системном браузере)</p>
    </body>
    </html>
    """,
    "text/html; charset=utf-8"));

app.Run();
