/*
 * Serves a PostgreSQL list of people over HTTP through six controllers. A GET returns every row of
 * alumnos and docentes as one hand-built JSON string. A DELETE removes a person by id. PUT and
 * POST pairs insert and update students and teachers. Each action opens its own connection from
 * the same inline connection string, runs its commands, and turns any exception into a 400 with a
 * fixed message. Four controllers each bind their request body to a nested class named ParInsPer,
 * each with its own fields.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using Npgsql;
using NpgsqlTypes;
using System.Text.Json;

namespace ListaWebApi.Controllers
{
    /// <summary>
    /// The [controller] token makes this controller answer at /Personas.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class Personas : ControllerBase
    {
        /// <summary>
        /// Concatenates one JSON object per row, tagged with tipo Alumno or Docente, into a single
        /// string. Students come first, then teachers.
        /// </summary>
        [HttpGet]
        public IActionResult Get()
        {
            try
            {
                // Each action in this file holds its own copy of this string, so a change of
                // server or credentials must be repeated in all of them.
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";
                
                // The using declaration disposes the connection when the method exits, including
                // when an exception jumps to the catch.
                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();
                
                // Doubled braces are literal braces inside the interpolated string, so this starts
                // the text as {"personas":[.
                string resp = $"{{\"personas\":[";
                string texto;
                
                string commText = "SELECT id, dni, apellido, nombre FROM alumnos;";
                var command = new NpgsqlCommand(commText, connection);
                var reader = command.ExecuteReader();
                
                while (reader.Read())
                {
                    texto = $"{{ \"tipo\": \"Alumno\"";
                    // Keys come from reader.GetName, so they match the SELECT column names.
                    // Columns 0 and 1 (id, dni) are written as bare numbers. Columns 2 and 3 go
                    // through JsonSerializer.Serialize, which adds quotes and escapes, so Lopez is
                    // written as "Lopez". A NULL in any of these columns makes the Get call throw,
                    // and the catch returns the 400.
                    for (var i = 0; i < 4; i++)
                        texto += $", \"{reader.GetName(i)}\": " + (i == 0 || i == 1 ? reader.GetInt32(i) : JsonSerializer.Serialize(reader.GetString(i)));
                    // Every object ends with a comma; the single trailing comma is removed after
                    // both loops.
                    texto += $" }},";
                    resp += texto;
                }

                // The reader must be closed before the next command runs on the same connection,
                // since Npgsql allows only one open reader per connection.
                reader.Close();

                commText = "SELECT id, dni, apellido, nombre, materia, año FROM docentes;";
                command = new NpgsqlCommand(commText, connection);
                reader = command.ExecuteReader();
                
                while (reader.Read())
                {
                    texto = $"{{ \"tipo\": \"Docente\"";
                    // Here columns 0, 1 and 5 (id, dni, año) are numeric; apellido, nombre and
                    // materia are serialized as quoted strings.
                    for (var i = 0; i < 6; i++)
                        texto += $", \"{reader.GetName(i)}\": " + (i == 0 || i == 1 || i == 5 ? reader.GetInt32(i) : JsonSerializer.Serialize(reader.GetString(i)));
                    texto += $" }},";
                    resp += texto;
                }

                reader.Close();
                connection.Close();

                // With one alumno row, resp ends with "},", so the comma is cut before "]}" is
                // added. With no rows in either table, resp ends with "[", nothing is cut, and the
                // result is {"personas":[]}.
                if (resp.EndsWith(","))
                    resp = resp.Substring(0, resp.Length - 1);
                resp += "]}";

                return Ok(resp);
            }
            catch
            {
                // A failed connection, a failed query or a NULL column all produce this same
                // message.
                return BadRequest($"Error - Servidor Inaccesible");
            }
        }
    }

    /// <summary>
    /// Answers at /Personas/EliminarPersona.
    /// </summary>
    [ApiController]
    [Route("Personas/[controller]")]
    public class EliminarPersona : ControllerBase
    {
        /// <summary>
        /// Tries alumnos first and falls back to docentes only when no student row had that id. If
        /// an id exists in both tables, only the student row is deleted.
        /// </summary>
        [HttpDelete]
        public IActionResult Delete([FromBody] ParEliPer par)
        {
            // Only negative ids are rejected; an id of 0 reaches the database.
            if (par.id < 0) return BadRequest($"Error - ID menor a cero");
            
            try
            {
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";

                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();

                string commText = "DELETE FROM alumnos WHERE id = @id";
                var command = new NpgsqlCommand(commText, connection);
                command.Parameters.AddWithValue("id", par.id);
                var rows = command.ExecuteNonQuery();

                if (rows == 0)
                {
                    // A new command is needed because the table name changes. Its text is the same
                    // DELETE with the table swapped, and the parameter is added again because the
                    // new command starts with none.
                    command = new NpgsqlCommand(commText.Replace("alumnos", "docentes"), connection);
                    command.Parameters.AddWithValue("id", par.id);
                    rows = command.ExecuteNonQuery();
                }

                connection.Close();

                // rows is the count from the last DELETE that ran. An id in neither table still
                // returns 200 with "0 fila(s) eliminada(s)".
                return Ok($"{rows} fila(s) eliminada(s)");
            }
            catch
            {
                return BadRequest($"Error - Servidor Inaccesible o id erroneo");
            }
        }

        /// <summary>
        /// Delete body, for example {"id": 5}.
        /// </summary>
        public class ParEliPer
        {
            [System.ComponentModel.DataAnnotations.Required]
            public long id { get; set; }
        }
    }

    /// <summary>
    /// Answers at /Personas/InsertarAlumno.
    /// </summary>
    [ApiController]
    [Route("Personas/[controller]")]
    public class InsertarAlumno : ControllerBase
    {
        /// <summary>
        /// Inserts one student and returns the id generated by the database, as text.
        /// </summary>
        [HttpPut]
        public IActionResult Put([FromBody] ParInsPer par)
        {
            // dni must be positive; the other fields are not checked.
            if (par.dni <= 0) return BadRequest($"Error - DNI cero o menor a cero");

            try
            {
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";

                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();

                // cursoLetra and cursoNumero are quoted because PostgreSQL folds unquoted
                // identifiers to lower case, and these column names are mixed case.
                string commText = "INSERT INTO alumnos (dni, apellido, nombre, \"cursoLetra\", \"cursoNumero\") VALUES (@dni, @apellido, @nombre, @cursoLetra, @cursoNumero) RETURNING id";
                var command = new NpgsqlCommand(commText, connection);
                command.Parameters.AddWithValue("dni", par.dni);
                // Null strings are stored as empty strings rather than NULL, so the GET's
                // GetString reads of apellido and nombre find a value.
                command.Parameters.AddWithValue("apellido", par.apellido ?? "");
                command.Parameters.AddWithValue("nombre", par.nombre ?? "");
                command.Parameters.AddWithValue("cursoLetra", par.cursoLetra ?? "");
                command.Parameters.AddWithValue("cursoNumero", par.cursoNumero);
                // ExecuteScalar yields the RETURNING id. The cast to int needs that column to be a
                // 32-bit integer; any other type throws and the catch returns 400.
                var id = (int) command.ExecuteScalar();

                connection.Close();

                return Ok(id.ToString());
            }
            catch
            {
                return BadRequest($"Error - Servidor Inaccesible");
            }
        }
        
        /// <summary>
        /// Insert body for a student; it has no id, because the database assigns one.
        /// </summary>
        public class ParInsPer
        {
            [System.ComponentModel.DataAnnotations.Required]
            public long dni { get; set; }
            public string apellido { get; set; }
            public string nombre { get; set; }
            public string cursoLetra { get; set; }
            public long cursoNumero { get; set; }
        }
    }

    /// <summary>
    /// Answers at /Personas/ModificarAlumno.
    /// </summary>
    [ApiController]
    [Route("Personas/[controller]")]
    public class ModificarAlumno : ControllerBase
    {
        /// <summary>
        /// Overwrites every listed column of the student with the given id. It returns "OK" even
        /// when no row matched, since the affected-row count is discarded.
        /// </summary>
        [HttpPost]
        public IActionResult Post([FromBody] ParInsPer par)
        {
            if (par.id < 0) return BadRequest($"Error - ID menor a cero");
            // The update has the same dni rule as the insert; a body without dni binds 0 and is
            // rejected here.
            if (par.dni <= 0) return BadRequest($"Error - DNI cero o menor a cero");

            try
            {
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";

                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();

                // Every column is set, so omitted string fields become empty strings and an
                // omitted cursoNumero becomes 0.
                string commText = "UPDATE alumnos SET dni = @dni, apellido = @apellido, nombre = @nombre, \"cursoLetra\" = @cursoLetra, \"cursoNumero\" = @cursoNumero WHERE id = @id";
                var command = new NpgsqlCommand(commText, connection);
                command.Parameters.AddWithValue("dni", par.dni);
                command.Parameters.AddWithValue("apellido", par.apellido ?? "");
                command.Parameters.AddWithValue("nombre", par.nombre ?? "");
                command.Parameters.AddWithValue("cursoLetra", par.cursoLetra ?? "");
                command.Parameters.AddWithValue("cursoNumero", par.cursoNumero);
                command.Parameters.AddWithValue("id", par.id);
                command.ExecuteNonQuery();

                connection.Close();

                return Ok("OK");
            }
            catch
            {
                return BadRequest($"Error - Servidor Inaccesible");
            }
        }

        /// <summary>
        /// Update body for a student: the insert fields plus the id that selects the row.
        /// </summary>
        public class ParInsPer
        {
            [System.ComponentModel.DataAnnotations.Required]
            public long id { get; set; }
            public long dni { get; set; }
            public string apellido { get; set; }
            public string nombre { get; set; }
            public string cursoLetra { get; set; }
            public long cursoNumero { get; set; }
        }
    }

    /// <summary>
    /// Answers at /Personas/InsertarDocente.
    /// </summary>
    [ApiController]
    [Route("Personas/[controller]")]
    public class InsertarDocente : ControllerBase
    {
        [HttpPut]
        public IActionResult Put([FromBody] ParInsPer par)
        {
            if (par.dni <= 0) return BadRequest($"Error - DNI cero o menor a cero");

            try
            {
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";

                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();

                // The column is written quoted as "año" while its parameter is named anio. The two
                // names must stay paired with the AddWithValue for anio below.
                string commText = "INSERT INTO docentes (dni, apellido, nombre, materia, \"año\") VALUES (@dni, @apellido, @nombre, @materia, @anio) RETURNING id";
                var command = new NpgsqlCommand(commText, connection);
                command.Parameters.AddWithValue("dni", par.dni);
                command.Parameters.AddWithValue("apellido", par.apellido ?? "");
                command.Parameters.AddWithValue("nombre", par.nombre ?? "");
                command.Parameters.AddWithValue("materia", par.materia ?? "");
                command.Parameters.AddWithValue("anio", par.año);
                // Returns the new teacher id from RETURNING id; the same 32-bit cast applies as
                // for students.
                var id = (int)command.ExecuteScalar();

                connection.Close();

                return Ok(id.ToString());
            }
            catch
            {
                return BadRequest($"Error - Servidor Inaccesible");
            }
        }

        /// <summary>
        /// Insert body for a teacher. año binds to the quoted column through the anio parameter.
        /// </summary>
        public class ParInsPer
        {
            [System.ComponentModel.DataAnnotations.Required]
            public long dni { get; set; }
            public string apellido { get; set; }
            public string nombre { get; set; }
            public string materia { get; set; }
            public long año { get; set; }
        }
    }

    /// <summary>
    /// Answers at /Personas/ModificarDocente.
    /// </summary>
    [ApiController]
    [Route("Personas/[controller]")]
    public class ModificarDocente : ControllerBase
    {
        /// <summary>
        /// Overwrites the teacher row with the given id and returns "OK" whether or not a row
        /// matched.
        /// </summary>
        [HttpPost]
        public IActionResult Post([FromBody] ParInsPer par)
        {
            if (par.id < 0) return BadRequest($"Error - ID menor a cero");
            if (par.dni <= 0) return BadRequest($"Error - DNI cero o menor a cero");

            try
            {
                string miliConexion = @"Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";

                using var connection = new NpgsqlConnection(miliConexion);
                connection.Open();

                // materia and año replace the student-only course columns; the WHERE id rule is
                // the same as in ModificarAlumno.
                string commText = "UPDATE docentes SET dni = @dni, apellido = @apellido, nombre = @nombre, materia = @materia, \"año\" = @anio WHERE id = @id";
                var command = new NpgsqlCommand(commText, connection);
                command.Parameters.AddWithValue("dni", par.dni);
                command.Parameters.AddWithValue("apellido", par.apellido ?? "");
                command.Parameters.AddWithValue("nombre", par.nombre ?? "");
                command.Parameters.AddWithValue("materia", par.materia ?? "");
                command.Parameters.AddWithValue("anio", par.año);
                command.Parameters.AddWithValue("id", par.id);
                command.ExecuteNonQuery();

                connection.Close();

                return Ok("OK");
            }
            catch
            {
                return BadRequest($"Error - Servidor Inaccesible");
            }
        }

        /// <summary>
        /// Update body for a teacher: the insert fields plus the id that selects the row.
        /// </summary>
        public class ParInsPer
        {
            [System.ComponentModel.DataAnnotations.Required]
            public long id { get; set; }
            public long dni { get; set; }
            public string apellido { get; set; }
            public string nombre { get; set; }
            public string materia { get; set; }
            public long año { get; set; }
        }
    }
}
