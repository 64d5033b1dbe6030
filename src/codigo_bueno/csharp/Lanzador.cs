using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// LANMETO-Tool: el .exe que abre la persona. Es cascara: trae el codigo
// dentro y lo ejecuta; todos los datos van a LANMETO-datos\ (nunca mezclados).
//
// ACTUALIZACION: al arrancar
// busca en el servidor si hay una version mas nueva del .exe y, si la hay,
// la baja, la reemplaza y vuelve a abrir. Al servidor le pregunta la
// version en los primeros 5 segundos — con internet lento sigue y abre la
// que ya tiene — y el archivo bajado se verifica por su huella antes de
// reemplazar. La variable LANMETO_ACT_ESTADO le cuenta al aviso de la interfaz
// como quedo la cosa ("actualizado", "al-dia", "sin-conexion", "sin-servidor" o "error").
internal static class Lanzador
{
    const string Titulo = "LANMETO-Tool";

    // build y servidor de la actualizacion
    const string Build = "20261203-033552";
    const string Servidor = "https://actualizaciones.example";

    static string Estado = "sin-conexion";

    [STAThread]
    static int Main()
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        string datos = Path.Combine(Path.GetDirectoryName(exe), "LANMETO-datos");

        try
        {
            Directory.CreateDirectory(datos);
            // A ".viejo" file cannot be deleted while the previous process still runs. It is
            // removed on the next start, and any failure is ignored.
            try { if (File.Exists(exe + ".viejo")) File.Delete(exe + ".viejo"); } catch { }

            // si recien termino de actualizarse, sigue de largo (sin bucle)
            if (Environment.GetEnvironmentVariable("LANMETO_ACTUALIZADO") == "1")
                Estado = "actualizado";
            else if (BuscarActualizacion(exe, datos))
                return 0;

            string raiz = Path.Combine(Path.GetTempPath(), Titulo);
            string mio = Path.Combine(raiz, Build);
            // There is one folder per build, so builds never share files. The script only exists
            // there after a complete extraction, because Descomprimir moves only finished folders.
            if (!File.Exists(Path.Combine(mio, "LANMETO-Tool.ps1")))
                Descomprimir(mio);
            // Folders still in use fail to delete, and those failures are ignored.
            BorrarViejas(raiz, mio);

            string script = Path.Combine(mio, "LANMETO-Tool.ps1");
            string errlog = Path.Combine(mio, "lanmeto-error.txt");
            // This removes a log left by an earlier run, so a failure is never reported with stale
            // text.
            if (File.Exists(errlog)) File.Delete(errlog);

            // Comillas doubles single quotes so paths stay inside PowerShell single-quoted
            // strings, for example "a'b" becomes "a''b".
            string orden = "$ErrorActionPreference='Stop'; try { & '" + Comillas(script)
                         + "' } catch { ($_ | Out-String) | Out-File -FilePath '" + Comillas(errlog) + "' -Encoding utf8; exit 1 }";

            // Double quotes are backslash-escaped so the whole -Command text reaches PowerShell as
            // one argument.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -Command \""
                + orden.Replace("\"", "\\\"") + "\"");
            // UseShellExecute must be false for EnvironmentVariables to apply.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = mio;
            psi.EnvironmentVariables["LANMETO_DATOS"] = datos;
            psi.EnvironmentVariables["LANMETO_BUILD"] = Build;
            psi.EnvironmentVariables["LANMETO_ACT_ESTADO"] = Estado;   // se sabe antes de montar la ventana
            psi.EnvironmentVariables["LANMETO_EXE"] = exe;             // para que la tapa se reemplace igual
            if (!Servidor.StartsWith("__")) psi.EnvironmentVariables["LANMETO_URL"] = Servidor;

            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    // This is the fallback when the script exited nonzero without writing the log.
                    string detalle = File.Exists(errlog) ? File.ReadAllText(errlog) : ("Codigo de salida " + p.ExitCode);
                    Anotar(datos, "[ERROR exe] " + detalle);
                    MessageBox.Show("LANMETO-Tool se cerro con un error:\n\n" + Recortar(detalle) + "\n\nEl detalle quedo en LANMETO-datos\\registro.txt",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return p.ExitCode;
            }
        }
        catch (Exception e)
        {
            MessageBox.Show("No se pudo abrir LANMETO-Tool:\n\n" + e.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Pregunta la version al servidor y, si hay una mas nueva, la baja, la
    // verifica y se reemplaza. Todo con tiempos cortos: si algo falla, corta
    // en silencio y el programa abre tal cual esta.
    static bool BuscarActualizacion(string exe, string datos)
    {
        if (string.IsNullOrEmpty(Servidor) || Servidor.StartsWith("__")) { Estado = "sin-servidor"; return false; }

        string json;
        try
        {
            // The |= adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            json = Bajar(Servidor + "/version.json", 5000);   // 5 segundos y se sigue, con internet lento
        }
        catch { Estado = "sin-conexion"; return false; }       // sin internet: se sigue y abre la que hay

        string remoto = Valor(json, "build");
        string archivo = Valor(json, "exe");
        string huella = Valor(json, "exe_sha256");
        // A reply missing any field is treated as up to date, so nothing is downloaded.
        if (remoto == null || archivo == null || huella == null) { Estado = "al-dia"; return false; }
        // This ordinal comparison only orders builds correctly when both stamps share one
        // fixed-width digit layout. For example, "20261203-033552" sorts below "20261204-000000"
        // at the eighth character.
        if (String.CompareOrdinal(remoto, Build) <= 0) { Estado = "al-dia"; return false; }

        string nuevo = exe + ".nuevo";
        string viejo = exe + ".viejo";
        bool cambiado = false;
        try
        {
            using (var wc = new WebClient()) { wc.DownloadFile(Servidor + "/" + archivo, nuevo); }

            string recibido;
            using (var fs = File.OpenRead(nuevo))
                recibido = BitConverter.ToString(SHA256.Create().ComputeHash(fs)).Replace("-", "");
            // BitConverter yields uppercase hex, and the server value may use either case.
            if (!string.Equals(recibido, huella, StringComparison.OrdinalIgnoreCase))
                throw new Exception("el archivo bajado esta incompleto o cambiado (la huella no coincide)");

            if (File.Exists(viejo)) File.Delete(viejo);
            // The running exe is moved aside first, and only then does the new file take its name.
            // The cambiado flag is set between the two moves so the rollback knows whether there
            // is anything to restore.
            File.Move(exe, viejo);          // el .exe viejo a un lado (Windows permite mover el que corre)
            cambiado = true;
            File.Move(nuevo, exe);          // el nuevo toma su lugar
            Anotar(datos, "[OK] LANMETO-Tool.exe actualizado de " + Build + " a " + remoto);

            var psi = new ProcessStartInfo(exe);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["LANMETO_ACTUALIZADO"] = "1"; // el nuevo no vuelve a comparar
            psi.EnvironmentVariables["LANMETO_ACT_DESDE"] = Build; // para el aviso adentro
            Process.Start(psi);
            return true;   // el viejo se cierra y el nuevo sigue de largo
        }
        catch (Exception e)
        {
            // The old exe is restored only if it was moved and nothing has taken its place.
            try { if (cambiado && !File.Exists(exe)) File.Move(viejo, exe); } catch { }
            try { if (File.Exists(nuevo)) File.Delete(nuevo); } catch { }
            Anotar(datos, "[ERROR] Actualizacion del .exe: " + e.Message);
            Estado = "error";
            return false;   // abre la que ya tiene
        }
    }

    static string Recortar(string s)
    {
        // The message box shows at most 900 characters, and the full text stays in registro.txt.
        if (s.Length <= 900) return s;
        return s.Substring(0, 900) + "...";
    }

    static string Bajar(string url, int msTimeout)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // Timeout covers connecting and getting the response. ReadWriteTimeout covers reading the
        // body.
        req.Timeout = msTimeout; req.ReadWriteTimeout = msTimeout;
        using (var resp = req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream()))
            return sr.ReadToEnd();
    }

    static string Valor(string json, string clave)
    {
        // This only matches string values, and the first occurrence wins. The key is inserted into
        // the pattern as-is.
        Match m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    static void Anotar(string datos, string texto)
    {
        try
        {
            string registro = Path.Combine(datos, "registro.txt");
            File.AppendAllText(registro,
                "[" + DateTime.Now.ToString("dd/MM HH:mm:ss") + "] " + texto + Environment.NewLine,
                Encoding.UTF8);
        }
        catch { }
    }

    // Extrae el paquete embebido a una carpeta temporal y, solo al terminar,
    // la pone en su lugar: asi un extraido a medias nunca queda como valido.
    static void Descomprimir(string destino)
    {
        string tmp = destino + ".tmp";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        // The trailing separator keeps a sibling such as "x.tmp2" from passing the prefix check.
        string raizFull = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;

        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string ruta = Path.GetFullPath(Path.Combine(tmp, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!ruta.StartsWith(raizFull, StringComparison.OrdinalIgnoreCase)) continue; // no escapa de la carpeta
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(ruta); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                e.ExtractToFile(ruta, true);
            }
        }

        if (Directory.Exists(destino)) Directory.Delete(destino, true);
        Directory.Move(tmp, destino);
    }

    static void BorrarViejas(string raiz, string actual)
    {
        try
        {
            foreach (string d in Directory.GetDirectories(raiz))
            {
                if (String.Equals(d, actual, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    static string Comillas(string s) { return s.Replace("'", "''"); }
}
