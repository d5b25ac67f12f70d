// SqlServerStandIn: the small working replacement for SQL Server that MigradorBI needs here, where no
// SQL Server can be had. It is not SQL Server: it speaks only the part of TDS that SqlConnection.Open and
// SqlCommand.ExecuteNonQuery use (no result sets, no login check, no TLS), maps the T-SQL that the project's
// statements use to SQLite's dialect, and runs each batch on SQLite (Microsoft.Data.Sqlite) in the file of --db.
// Start: dotnet run --project stubs/SqlServerStandIn -- --port 1433 --db erp.db schema.sql [datos.sql ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        static SqliteConnection baseDatos;

        static int Main(string[] args)
        {
            int puerto = 1433;
            string archivoDb = "erp.db";
            List<string> scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") puerto = int.Parse(args[++i]);
                else if (args[i] == "--db") archivoDb = args[++i];
                else scripts.Add(args[i]);
            }

            //la base se arma de nuevo en cada inicio a partir de los scripts
            File.Delete(archivoDb);
            baseDatos = new SqliteConnection("Data Source=" + archivoDb);
            baseDatos.Open();
            baseDatos.CreateFunction("year", (object f) => Fecha(f)?.Year);
            baseDatos.CreateFunction("month", (object f) => Fecha(f)?.Month);
            baseDatos.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (string script in scripts)
            {
                try
                {
                    Ejecutar(File.ReadAllText(script));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(script + ": " + e.Message);
                    return 1;
                }
            }

            TcpListener escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + puerto + " (SQLite file " + archivoDb + ")");
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
            }
        }

        static DateTime? Fecha(object valor)
        {
            return valor is string texto ? DateTime.Parse(texto, CultureInfo.InvariantCulture) : (DateTime?)null;
        }

        static int Ejecutar(string tsql)
        {
            lock (baseDatos)
            {
                using (SqliteCommand comando = baseDatos.CreateCommand())
                {
                    comando.CommandText = Traducir(tsql);
                    return comando.ExecuteNonQuery();
                }
            }
        }

        //pasa a SQLite lo que las consultas del proyecto usan de T-SQL
        static string Traducir(string tsql)
        {
            string[] partes = Regex.Split(tsql, "('(?:[^']|'')*')");
            for (int i = 1; i < partes.Length; i += 2)
            {
                Match fecha = Regex.Match(partes[i], @"^'(\d{1,2})/(\d{1,2})/(\d{4})'$");
                if (fecha.Success)
                    partes[i] = string.Format("'{0}-{1:00}-{2:00}'", fecha.Groups[3].Value, int.Parse(fecha.Groups[2].Value), int.Parse(fecha.Groups[1].Value));
                partes[i] = Regex.Replace(partes[i], @"^'(-?[1-9]\d*|0)'$", "$1");
            }
            for (int i = 0; i < partes.Length; i += 2)
            {
                string codigo = Regex.Replace(partes[i], @"\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
                codigo = Regex.Replace(codigo, @"\bconvert\s*\(\s*n?varchar\s*(\(\s*\d+\s*\))?\s*,\s*([^()]+?)\s*\)", "cast($2 as text)", RegexOptions.IgnoreCase);
                codigo = Regex.Replace(codigo, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
                codigo = Regex.Replace(codigo, @"\b(decimal|numeric|money)\b(\s*\(\s*\d+\s*(,\s*\d+\s*)?\))?", "REAL", RegexOptions.IgnoreCase);
                if (i > 0 && partes[i - 1].StartsWith("'"))
                    codigo = Regex.Replace(codigo, @"^(\s*)\+", "$1||");
                if (i < partes.Length - 1 && partes[i + 1].StartsWith("'"))
                    codigo = Regex.Replace(codigo, @"\+(\s*)$", "||$1");
                partes[i] = codigo;
            }
            string sql = string.Concat(partes);

            //select top N ... ) pasa a select ... limit N )
            Match top;
            while ((top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success)
            {
                int fin = top.Index + top.Length, nivel = 0;
                while (fin < sql.Length && (sql[fin] != ')' || nivel > 0))
                {
                    if (sql[fin] == '(') nivel++;
                    if (sql[fin] == ')') nivel--;
                    fin++;
                }
                int desde = top.Index + top.Length;
                sql = sql.Substring(0, top.Index) + "select " + sql.Substring(desde, fin - desde) + " limit " + top.Groups[1].Value + sql.Substring(fin);
            }
            return sql;
        }

        static void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                NetworkStream red = cliente.GetStream();
                try
                {
                    byte[] mensaje;
                    int tipo;
                    while ((tipo = LeerMensaje(red, out mensaje)) >= 0)
                    {
                        if (tipo == 0x12) Enviar(red, Prelogin());
                        else if (tipo == 0x10) Enviar(red, LoginAck(), Done(0, 0));
                        else if (tipo == 0x06) Enviar(red, Done(0x20, 0));
                        else if (tipo == 0x01)
                        {
                            int encabezados = BitConverter.ToInt32(mensaje, 0);
                            string tsql = Encoding.Unicode.GetString(mensaje, encabezados, mensaje.Length - encabezados);
                            try
                            {
                                Enviar(red, Done(0x10, Ejecutar(tsql)));
                            }
                            catch (SqliteException e)
                            {
                                Enviar(red, Error(e.Message), Done(0x02, 0));
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        //junta los paquetes de un mensaje hasta el de fin de mensaje; -1 si el cliente cerró
        static int LeerMensaje(Stream red, out byte[] mensaje)
        {
            MemoryStream datos = new MemoryStream();
            byte[] encabezado = new byte[8];
            int tipo;
            do
            {
                if (!Leer(red, encabezado)) { mensaje = null; return -1; }
                tipo = encabezado[0];
                byte[] cuerpo = new byte[(encabezado[2] << 8 | encabezado[3]) - 8];
                if (!Leer(red, cuerpo)) { mensaje = null; return -1; }
                datos.Write(cuerpo, 0, cuerpo.Length);
            } while ((encabezado[1] & 0x01) == 0);
            mensaje = datos.ToArray();
            return tipo;
        }

        static bool Leer(Stream red, byte[] destino)
        {
            for (int leidos = 0, n; leidos < destino.Length; leidos += n)
                if ((n = red.Read(destino, leidos, destino.Length - leidos)) == 0) return false;
            return true;
        }

        //respuesta tabular (tipo 0x04), en paquetes de hasta 4096 bytes
        static void Enviar(Stream red, params byte[][] fichas)
        {
            MemoryStream todo = new MemoryStream();
            foreach (byte[] ficha in fichas) todo.Write(ficha, 0, ficha.Length);
            byte[] datos = todo.ToArray();
            int desde = 0;
            byte numero = 1;
            do
            {
                int largo = Math.Min(4088, datos.Length - desde);
                bool ultimo = desde + largo == datos.Length;
                red.Write(new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, numero++, 0 }, 0, 8);
                red.Write(datos, desde, largo);
                desde += largo;
            } while (desde < datos.Length);
        }

        static byte[] Prelogin()
        {
            //VERSION, ENCRYPTION (no soportada), INSTOPT y MARS, y el terminador
            return new byte[] {
                0x00, 0, 21, 0, 6,  0x01, 0, 27, 0, 1,  0x02, 0, 28, 0, 1,  0x04, 0, 29, 0, 1,  0xFF,
                16, 0, 0, 0, 0, 0,  0x02,  0x00,  0x00 };
        }

        static byte[] LoginAck()
        {
            MemoryStream cuerpo = new MemoryStream();
            cuerpo.WriteByte(1);
            cuerpo.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            EscribirBVarchar(cuerpo, "SqlServerStandIn");
            cuerpo.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            return Ficha(0xAD, cuerpo.ToArray());
        }

        static byte[] Error(string texto)
        {
            MemoryStream cuerpo = new MemoryStream();
            cuerpo.Write(BitConverter.GetBytes(50000), 0, 4);
            cuerpo.WriteByte(1);
            cuerpo.WriteByte(16);
            byte[] mensaje = Encoding.Unicode.GetBytes(texto);
            cuerpo.Write(BitConverter.GetBytes((ushort)texto.Length), 0, 2);
            cuerpo.Write(mensaje, 0, mensaje.Length);
            EscribirBVarchar(cuerpo, "SqlServerStandIn");
            EscribirBVarchar(cuerpo, "");
            cuerpo.Write(BitConverter.GetBytes(1), 0, 4);
            return Ficha(0xAA, cuerpo.ToArray());
        }

        static byte[] Done(ushort estado, long filas)
        {
            MemoryStream ficha = new MemoryStream();
            ficha.WriteByte(0xFD);
            ficha.Write(BitConverter.GetBytes(estado), 0, 2);
            ficha.Write(BitConverter.GetBytes((ushort)0), 0, 2);
            ficha.Write(BitConverter.GetBytes(filas), 0, 8);
            return ficha.ToArray();
        }

        static byte[] Ficha(byte tipo, byte[] cuerpo)
        {
            byte[] ficha = new byte[cuerpo.Length + 3];
            ficha[0] = tipo;
            BitConverter.GetBytes((ushort)cuerpo.Length).CopyTo(ficha, 1);
            cuerpo.CopyTo(ficha, 3);
            return ficha;
        }

        static void EscribirBVarchar(Stream destino, string texto)
        {
            destino.WriteByte((byte)texto.Length);
            byte[] bytes = Encoding.Unicode.GetBytes(texto);
            destino.Write(bytes, 0, bytes.Length);
        }
    }
}
