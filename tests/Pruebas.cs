/*
 * Builds the program twice from the same source, stamped A and B and pointed at a server on a free
 * loopback port, then runs copies of the exe under mono and checks their output, exit code, log
 * and files. The static constructor does both builds once, before any test runs. Instalar gives
 * each test a fresh folder with its own tmp. Iniciar and Abrir run the exe from that folder with
 * TMPDIR set to that tmp. Servir starts a python static server that always offers B's exe, so the
 * update tests can check both applying and refusing an update.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

// Cada prueba abre el .exe con mono desde su propia carpeta, con su propio TMPDIR;
// el README pone stubs/ primero en el PATH y la pantalla de Xvfb.
public class Pruebas
{
    /// <summary>
    /// the update test expects an exe stamped A to move to B when B is advertised
    /// </summary>
    const string A = "20261210-000000", B = "20261211-000000";
    static readonly int Puerto;
    static readonly string Carpeta = Directory.CreateTempSubdirectory("lanmeto-").FullName;

    // dos builds del mismo fuente, con el servidor en un puerto libre de esta maquina
    static Pruebas()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // port 0 lets the system pick a free port, and stopping the listener leaves it for the
        // python server to bind later
        l.Start(); Puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // both builds carry the same Puerto, so whatever Servir starts on it is the server both
        // builds contact
        Compilar(A); Compilar(B);
    }

    static void Compilar(string build)
    {
        // walks four levels up from the test output folder to reach the project
        string proyecto = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/codigo_bueno/csharp"));
        var p = Process.Start("dotnet", ["build", proyecto, "-o", Path.Combine(Carpeta, build),
            "-p:Build=" + build, "-p:Servidor=http://127.0.0.1:" + Puerto])!;
        p.WaitForExit();
        // a failed build throws inside the static constructor, so every test in the class fails
        Assert.Equal(0, p.ExitCode);
    }

    // una carpeta nueva con el .exe de ese build; devuelve la ruta del .exe
    static string Instalar(string build)
    {
        string dir = Directory.CreateTempSubdirectory("prueba-").FullName;
        // this folder becomes TMPDIR in Iniciar
        Directory.CreateDirectory(Path.Combine(dir, "tmp"));
        File.Copy(Path.Combine(Carpeta, build, "LANMETO-Tool.exe"), Path.Combine(dir, "LANMETO-Tool.exe"));
        return Path.Combine(dir, "LANMETO-Tool.exe");
    }

    static string Temporal(string exe) => Path.Combine(Path.GetDirectoryName(exe)!, "tmp");
    /// <summary>
    /// the program writes this log in LANMETO-datos next to its own exe
    /// </summary>
    static string Registro(string exe) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, "LANMETO-datos", "registro.txt"));

    static Process Iniciar(string exe)
    {
        var psi = new ProcessStartInfo("mono", [exe]) { RedirectStandardOutput = true };
        psi.Environment["TMPDIR"] = Temporal(exe);
        return Process.Start(psi)!;
    }

    // corre el .exe hasta que termina (con el que reabre al actualizarse); devuelve lo que imprimio
    static string Abrir(string exe)
    {
        using var p = Iniciar(exe);
        // stdout is read asynchronously so the pipe can't fill up, and the read finishes when the
        // output closes
        var salida = p.StandardOutput.ReadToEndAsync();
        Assert.True(salida.Wait(30000), "no termino: un cuadro de error lo deja esperando");
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return salida.Result;
    }

    // un servidor estatico en el puerto de los builds, con version.json y el .exe de B
    static Servidor Servir(string build, string huella)
    {
        string dir = Directory.CreateTempSubdirectory("servidor-").FullName;
        File.Copy(Path.Combine(Carpeta, B, "LANMETO-Tool.exe"), Path.Combine(dir, "LANMETO-Tool.exe"));
        // the exe served is always B's bytes, whatever build is advertised, so a test can
        // advertise A with B's hash
        File.WriteAllText(Path.Combine(dir, "version.json"),
            $"{{\"build\": \"{build}\", \"exe\": \"LANMETO-Tool.exe\", \"exe_sha256\": \"{huella}\"}}");
        var p = Process.Start("python3", ["-m", "http.server", Puerto.ToString(), "--bind", "127.0.0.1", "--directory", dir])!;
        // up to 100 connection attempts 100 ms apart, about ten seconds, until the server listens
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", Puerto).Dispose(); return new Servidor(p); } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("el servidor no arranco");
    }

    /// <summary>
    /// killing python frees the port for the next Servir
    /// </summary>
    sealed class Servidor(Process p) : IDisposable { public void Dispose() => p.Kill(); }

    /// <summary>
    /// uppercase hex, 64 characters, the form written into version.json
    /// </summary>
    static string HuellaDeB() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Carpeta, B, "LANMETO-Tool.exe"))));

    [Fact]
    public void AbreYMuestraElAviso()
    {
        string exe = Instalar(A);
        string raiz = Path.Combine(Temporal(exe), "LANMETO-Tool");
        // a leftover build folder and a leftover .viejo are planted so the run is expected to
        // remove both
        Directory.CreateDirectory(Path.Combine(raiz, "20200101-000000"));
        File.WriteAllText(exe + ".viejo", "");

        string salida = Abrir(exe);

        Assert.True(Directory.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "LANMETO-datos")));
        Assert.True(File.Exists(Path.Combine(raiz, A, "LANMETO-Tool.ps1")));
        Assert.Equal([Path.Combine(raiz, A)], Directory.GetDirectories(raiz));
        Assert.False(File.Exists(exe + ".viejo"));
        Assert.Contains("LANMETO-Tool " + A, salida);
        // no server is running here, so the output must report no connection
        Assert.Contains("sin-conexion", salida);
    }

    [Fact]
    public void AnotaYMuestraElFallo()
    {
        string exe = Instalar(A);
        Abrir(exe);
        // the first run unpacked the script, and replacing it with one that throws forces the
        // error path
        File.WriteAllText(Path.Combine(Temporal(exe), "LANMETO-Tool", A, "LANMETO-Tool.ps1"), "throw 'fallo de prueba'");

        using var p = Iniciar(exe);
        string ventana = "";
        // polls xdotool up to 100 times 300 ms apart for a window titled exactly LANMETO-Tool,
        // which needs the Xvfb display
        for (int i = 0; i < 100 && ventana == ""; i++)
        {
            Thread.Sleep(300);
            var x = Process.Start(new ProcessStartInfo("xdotool", ["search", "--name", "^LANMETO-Tool$"]) { RedirectStandardOutput = true })!;
            ventana = x.StandardOutput.ReadToEnd().Trim();
        }
        Assert.NotEqual("", ventana);   // el cuadro "LANMETO-Tool se cerro con un error" espera
        Assert.False(p.HasExited);
        // pressing Return closes the error box, after which exit code 1 and the logged error are
        // expected
        Process.Start("xdotool", ["windowfocus", "--sync", ventana, "key", "Return"])!.WaitForExit();

        Assert.True(p.WaitForExit(30000));
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("[ERROR exe]", Registro(exe));
        Assert.Contains("fallo de prueba", Registro(exe));
    }

    [Fact]
    public void SeActualizaYVuelveAAbrir()
    {
        string exe = Instalar(A);
        string salida;
        using (Servir(B, HuellaDeB())) salida = Abrir(exe);

        // the installed exe must now be byte for byte B's build
        Assert.Equal(File.ReadAllBytes(Path.Combine(Carpeta, B, "LANMETO-Tool.exe")), File.ReadAllBytes(exe));
        Assert.Contains("[OK] LANMETO-Tool.exe actualizado de " + A + " a " + B, Registro(exe));
        Assert.False(File.Exists(exe + ".viejo"));
        Assert.False(File.Exists(exe + ".nuevo"));
        Assert.Contains("LANMETO-Tool " + B, salida);
        Assert.Contains("actualizado (desde " + A + ")", salida);
    }

    [Fact]
    public void NoSeActualizaConHuellaMalaNiSinBuildNuevo()
    {
        string exe = Instalar(A);
        byte[] antes = File.ReadAllBytes(exe);
        // the advertised hash doesn't match B's exe, so the file must stay unchanged and the error
        // must be logged
        using (Servir(B, new string('0', 64))) Assert.Contains("Actualizacion: error", Abrir(exe));
        Assert.Equal(antes, File.ReadAllBytes(exe));
        Assert.False(File.Exists(exe + ".nuevo"));
        Assert.Contains("[ERROR] Actualizacion del .exe", Registro(exe));

        // the hash matches but the advertised build is A, the one already installed, so no update
        // happens
        using (Servir(A, HuellaDeB())) Assert.Contains("Actualizacion: al-dia", Abrir(exe));
        Assert.Equal(antes, File.ReadAllBytes(exe));
    }
}
