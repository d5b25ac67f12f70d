using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Solsazo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigradorBI.Tests
{
    //ayudas de las pruebas: Total.xml, Form1 en su propio hilo y los MessageBox que muestra
    static class Entorno
    {
        public static readonly DateTime Hoy = DateTime.Today;
        public static readonly string[] Meses = { "01 Enero", "02 Febrero", "03 Marzo", "04 Abril", "05 Mayo", "06 Junio",
            "07 Julio", "08 Agosto", "09 Septiembre", "10 Octubre", "11 Noviembre", "12 Diciembre" };

        public static string Fecha(DateTime fecha)
        {
            return fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string Mes(DateTime fecha)
        {
            return Meses[fecha.Month - 1];
        }

        //donde Form1 lee Total.xml (bajo mono, la carpeta de las pruebas queda sin barra final)
        public static void EscribirTotalXml(string cadena)
        {
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "Total.xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <add key=\"conexion\" value=\"" + cadena + "\" />\n</configuration>\n");
        }

        //crea Form1 y corre la accion en un hilo STA en una cultura que escribe el mes primero; cierra cada MessageBox y devuelve sus textos
        public static List<string> ConForm1(Action<Form1> accion)
        {
            List<string> mensajes = new List<string>();
            Exception error = null;
            Thread hilo = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                try
                {
                    using (Form1 form = new Form1())
                    using (System.Windows.Forms.Timer cerrador = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        cerrador.Tick += (s, e) =>
                        {
                            foreach (Form abierto in Application.OpenForms.Cast<Form>().ToList())
                            {
                                FieldInfo texto = abierto.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                                if (texto == null) continue;
                                mensajes.Add((string)texto.GetValue(abierto));
                                abierto.Close();
                            }
                        };
                        cerrador.Start();
                        accion(form);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            Assert.True(hilo.Join(TimeSpan.FromMinutes(2)), "Form1 no terminó por sí solo");
            if (error != null) throw new Exception("Form1 falló", error);
            return mensajes;
        }

        public static object Llamar(Form1 form, string metodo)
        {
            return typeof(Form1).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }
    }

    //el sustituto de SQL Server (stubs/SqlServerStandIn) sobre un archivo SQLite nuevo con schema.sql y los datos de la prueba
    public sealed class Servidor : IDisposable
    {
        readonly Process proceso;
        readonly string carpeta = Path.Combine(Path.GetTempPath(), "migradorbi-" + Guid.NewGuid().ToString("N"));

        public Servidor(string datos)
        {
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "datos.sql"), datos);
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();

            proceso = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(raiz, "stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll") + "\" --port " + puerto
                + " --db \"" + Path.Combine(carpeta, "erp.db") + "\" \"" + Path.Combine(raiz, "src/MigradorBI/MigradorBI/schema.sql")
                + "\" \"" + Path.Combine(carpeta, "datos.sql") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string linea = proceso.StandardOutput.ReadLine();
            if (linea == null) Assert.Fail("el sustituto no arrancó: " + proceso.StandardError.ReadToEnd());
            Entorno.EscribirTotalXml("Data Source=127.0.0.1," + puerto + ";Initial Catalog=ERP;User ID=migrador;Password=migrador");
        }

        //lee el resultado con el comando sqlite3, una fila por linea y las columnas separadas por |
        public string Consultar(string sql)
        {
            Process sqlite = Process.Start(new ProcessStartInfo("sqlite3", "\"" + Path.Combine(carpeta, "erp.db") + "\" \"" + sql + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string salida = sqlite.StandardOutput.ReadToEnd();
            sqlite.WaitForExit();
            return salida.Trim();
        }

        public void Dispose()
        {
            proceso.Kill();
            proceso.WaitForExit();
            Directory.Delete(carpeta, true);
        }
    }
}
