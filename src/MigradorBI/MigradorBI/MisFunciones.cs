using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace Solsazo
{
    public static class MisFunciones
    {
        //conexion que arma Form1.ConectarABaseDeDatos a partir de Total.xml
        public static SqlConnection Conexion;

        //ejecuta una consulta; si falla, muestra el error y sigue
        public static void EjecutarConsulta(string _consulta)
        {
            try
            {
                EjecutarConsultaDevolviendoFilas(_consulta);
            }
            catch (Exception e)
            {
                MessageBox.Show("" + e, "Error al ejecutar consulta");
            }
        }

        //ejecuta una consulta y devuelve la cantidad de filas afectadas
        public static int EjecutarConsultaDevolviendoFilas(string _consulta)
        {
            try
            {
                Conexion.Open();
                SqlCommand comando = new SqlCommand(_consulta, Conexion);
                return comando.ExecuteNonQuery();
            }
            finally
            {
                if (Conexion != null)
                {
                    Conexion.Close();
                }
            }
        }
    }
}
