using WorkerJalbevioService.LoadFunctions;

var builder = WebApplication.CreateBuilder(args);

// Runs as the Windows service BeldafenWelsalor; elsewhere it runs as a console app
builder.Host.UseWindowsService();
builder.WebHost.UseUrls("http://localhost:5000");
builder.Services.AddControllers();
builder.Services.AddSingleton<ICardReaderService, CardReaderService>();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program
{
}
