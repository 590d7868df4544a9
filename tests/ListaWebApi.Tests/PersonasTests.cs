/*
 * Exercises the Personas web API end to end. Each test calls the endpoints through an in-memory
 * client and then checks the result in two ways: by the status and body of the HTTP response, and
 * by reading the rows directly from PostgreSQL. Insertar returns the new id, and Fila uses that id
 * to read the table. The tests share one server through the class fixture, so each test builds its
 * own rows instead of relying on fixed data.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ListaWebApi.Tests
{
    // Each request goes through Program.CreateHostBuilder, Startup and the database that db/setup.sh prepares.
    public class PersonasTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Fila opens its own connection with this string, so database checks run outside the
        /// application's connection handling.
        /// </summary>
        const string Conexion = "Server=db.lista.example;Port=5432;Database=lista;User Id=usuario;Password=<password>;";
        /// <summary>
        /// Fila returns columns in SELECT order, and the tests compare whole arrays, so this column
        /// order must match the expected arrays. Mixed-case and non-ASCII names are quoted because
        /// PostgreSQL folds unquoted identifiers to lower case.
        /// </summary>
        const string Alumno = "SELECT dni, apellido, nombre, \"cursoLetra\", \"cursoNumero\" FROM alumnos WHERE id = @id";
        const string Docente = "SELECT dni, apellido, nombre, materia, \"año\" FROM docentes WHERE id = @id";

        /// <summary>
        /// Built from the shared factory, so every test in the class talks to the same in-memory
        /// server.
        /// </summary>
        readonly HttpClient client;

        public PersonasTests(WebApplicationFactory<Program> factory) => client = factory.CreateClient();

        /// <summary>
        /// Returns the status and the raw body as one tuple, so a test can assert both with a
        /// single Assert.Equal. When no body is given, the request is sent with no content at all.
        /// </summary>
        async Task<(HttpStatusCode, string)> Enviar(HttpMethod metodo, string ruta, object cuerpo = null)
        {
            var pedido = new HttpRequestMessage(metodo, ruta) { Content = cuerpo == null ? null : JsonContent.Create(cuerpo) };
            var respuesta = await client.SendAsync(pedido);
            return (respuesta.StatusCode, await respuesta.Content.ReadAsStringAsync());
        }

        async Task<int> Insertar(string tipo, object cuerpo)
        {
            // The route is built by concatenation, so tipo must be "Alumno" or "Docente" to reach
            // InsertarAlumno or InsertarDocente.
            var (estado, texto) = await Enviar(HttpMethod.Put, "/Personas/Insertar" + tipo, cuerpo);
            Assert.Equal(HttpStatusCode.OK, estado);
            // The endpoint answers with the bare numeric id; int.Parse throws if the body is
            // anything else.
            return int.Parse(texto);
        }

        static object[] Fila(string sql, long id, long nuevo = 0)
        {
            using var conexion = new NpgsqlConnection(Conexion);
            conexion.Open();
            using var comando = new NpgsqlCommand(sql, conexion);
            comando.Parameters.AddWithValue("id", id);
            comando.Parameters.AddWithValue("nuevo", nuevo);
            using var lector = comando.ExecuteReader();
            // Returns null when no row matches, and also for an UPDATE, which returns no rows. The
            // tests use this null to assert that a row was deleted.
            if (!lector.Read()) return null;
            var valores = new object[lector.FieldCount];
            lector.GetValues(valores);
            return valores;
        }

        [Fact]
        public async Task ListarPersonas()
        {
            var alumno = await Insertar("Alumno", new { dni = 30111222, apellido = "Gomez", nombre = "Ana", cursoLetra = "A", cursoNumero = 1 });
            var docente = await Insertar("Docente", new { dni = 20333444, apellido = "Ruiz", nombre = "Luis", materia = "Historia", año = 2 });

            var (estado, texto) = await Enviar(HttpMethod.Get, "/Personas");

            Assert.Equal(HttpStatusCode.OK, estado);
            // The "personas" property must exist and be an array; GetProperty throws if it is
            // missing.
            Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(texto).RootElement.GetProperty("personas").ValueKind);
            // Matches exact text, including the spaces after colons. An Alumno entry lists no
            // course fields, while a Docente entry adds materia and año.
            Assert.Contains($"{{ \"tipo\": \"Alumno\", \"id\": {alumno}, \"dni\": 30111222, \"apellido\": \"Gomez\", \"nombre\": \"Ana\" }}", texto);
            Assert.Contains($"{{ \"tipo\": \"Docente\", \"id\": {docente}, \"dni\": 20333444, \"apellido\": \"Ruiz\", \"nombre\": \"Luis\", \"materia\": \"Historia\", \"año\": 2 }}", texto);
        }

        [Fact]
        public async Task InsertarAlumno()
        {
            var id = await Insertar("Alumno", new { dni = 30555666, apellido = "Sosa", nombre = "Eva", cursoLetra = "B", cursoNumero = 3 });

            Assert.Equal(new object[] { 30555666, "Sosa", "Eva", "B", 3 }, Fila(Alumno, id));
        }

        [Fact]
        public async Task ModificarAlumno()
        {
            var id = await Insertar("Alumno", new { dni = 30777888, apellido = "Paz", nombre = "Juan", cursoLetra = "C", cursoNumero = 4 });

            var respuesta = await Enviar(HttpMethod.Post, "/Personas/ModificarAlumno", new { id, dni = 30777889, apellido = "Paz", nombre = "Juan José", cursoLetra = "D", cursoNumero = 5 });

            Assert.Equal((HttpStatusCode.OK, "OK"), respuesta);
            Assert.Equal(new object[] { 30777889, "Paz", "Juan José", "D", 5 }, Fila(Alumno, id));
        }

        [Fact]
        public async Task InsertarDocente()
        {
            var id = await Insertar("Docente", new { dni = 20555666, apellido = "Vera", nombre = "Inés", materia = "Física", año = 3 });

            Assert.Equal(new object[] { 20555666, "Vera", "Inés", "Física", 3 }, Fila(Docente, id));
        }

        [Fact]
        public async Task ModificarDocente()
        {
            var id = await Insertar("Docente", new { dni = 20777888, apellido = "Ríos", nombre = "Mario", materia = "Química", año = 1 });

            var respuesta = await Enviar(HttpMethod.Post, "/Personas/ModificarDocente", new { id, dni = 20777889, apellido = "Ríos", nombre = "Mario", materia = "Biología", año = 4 });

            Assert.Equal((HttpStatusCode.OK, "OK"), respuesta);
            Assert.Equal(new object[] { 20777889, "Ríos", "Mario", "Biología", 4 }, Fila(Docente, id));
        }

        [Fact]
        public async Task EliminarPersona()
        {
            // The insert is sent without cursoLetra or cursoNumero, so the endpoint is expected to
            // accept an Alumno without them.
            var id = await Insertar("Alumno", new { dni = 30999000, apellido = "Luna", nombre = "Sol" });

            Assert.Equal((HttpStatusCode.OK, "1 fila(s) eliminada(s)"), await Enviar(HttpMethod.Delete, "/Personas/EliminarPersona", new { id }));
            Assert.Null(Fila(Alumno, id));
        }

        [Fact]
        public async Task EliminarPersona_BorraAlumnoAntesQueDocenteYLuegoNada()
        {
            // Picks an id between 1,000,000,000 and 1,000,999,999. Both new rows are then moved
            // onto that same id, which places an alumno and a docente under one id.
            var id = 1_000_000_000 + Random.Shared.Next(1_000_000);
            var alumno = await Insertar("Alumno", new { dni = 31000000, apellido = "Mismo", nombre = "Id" });
            var docente = await Insertar("Docente", new { dni = 21000000, apellido = "Mismo", nombre = "Id", materia = "Arte", año = 1 });
            // The arguments map as follows: id receives the row's current id and nuevo receives
            // the shared id. For example, alumno 57 becomes 1,000,004,321.
            Fila("UPDATE alumnos SET id = @nuevo WHERE id = @id", alumno, id);
            Fila("UPDATE docentes SET id = @nuevo WHERE id = @id", docente, id);

            // Each delete removes only one row. The first call removes the alumno and leaves the
            // docente, the second removes the docente, and the third finds nothing and reports 0
            // rows.
            Assert.Equal((HttpStatusCode.OK, "1 fila(s) eliminada(s)"), await Enviar(HttpMethod.Delete, "/Personas/EliminarPersona", new { id }));
            Assert.Null(Fila(Alumno, id));
            Assert.NotNull(Fila(Docente, id));

            Assert.Equal((HttpStatusCode.OK, "1 fila(s) eliminada(s)"), await Enviar(HttpMethod.Delete, "/Personas/EliminarPersona", new { id }));
            Assert.Null(Fila(Docente, id));

            Assert.Equal((HttpStatusCode.OK, "0 fila(s) eliminada(s)"), await Enviar(HttpMethod.Delete, "/Personas/EliminarPersona", new { id }));
        }

        /// <summary>
        /// Every case sends both id and dni. Where the id check is being tested, dni is 1. Where
        /// dni is 0 or -1, id is 1, so only the DNI rule can produce the error.
        /// </summary>
        [Theory]
        [InlineData("PUT", "InsertarAlumno", 1, 0, "Error - DNI cero o menor a cero")]
        [InlineData("PUT", "InsertarDocente", 1, -1, "Error - DNI cero o menor a cero")]
        [InlineData("POST", "ModificarAlumno", -1, 1, "Error - ID menor a cero")]
        [InlineData("POST", "ModificarAlumno", 1, 0, "Error - DNI cero o menor a cero")]
        [InlineData("POST", "ModificarDocente", -1, 1, "Error - ID menor a cero")]
        [InlineData("POST", "ModificarDocente", 1, 0, "Error - DNI cero o menor a cero")]
        [InlineData("DELETE", "EliminarPersona", -1, 1, "Error - ID menor a cero")]
        public async Task RechazaIdODniFueraDeRango(string metodo, string ruta, long id, long dni, string mensaje)
        {
            Assert.Equal((HttpStatusCode.BadRequest, mensaje), await Enviar(new HttpMethod(metodo), "/Personas/" + ruta, new { id, dni }));
        }

        [Fact]
        public async Task Swagger()
        {
            var (estado, texto) = await Enviar(HttpMethod.Get, "/swagger/v1/swagger.json");

            Assert.Equal(HttpStatusCode.OK, estado);
            // The paths are sorted with ordinal comparison, so the check does not depend on their
            // order in the document, but it still requires exactly these six paths.
            Assert.Equal(new[] { "/Personas", "/Personas/EliminarPersona", "/Personas/InsertarAlumno", "/Personas/InsertarDocente", "/Personas/ModificarAlumno", "/Personas/ModificarDocente" },
                JsonDocument.Parse(texto).RootElement.GetProperty("paths").EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal));
            // Only the status of the UI route is checked; its content is not.
            Assert.Equal(HttpStatusCode.OK, (await Enviar(HttpMethod.Get, "/swagger")).Item1);
        }

        [Fact]
        public async Task RutaDesconocida()
        {
            // An unknown route must return 404 with this plain-text message, not an empty body.
            Assert.Equal((HttpStatusCode.NotFound, "Recurso no encontrado."), await Enviar(HttpMethod.Get, "/NoExiste"));
        }

        [Fact]
        public async Task CorsPermiteOtroOrigen()
        {
            // A CORS preflight: an OPTIONS request with Origin and Access-Control-Request-Method
            // headers.
            var pedido = new HttpRequestMessage(HttpMethod.Options, "/Personas/InsertarAlumno");
            pedido.Headers.Add("Origin", "http://pagina.example");
            pedido.Headers.Add("Access-Control-Request-Method", "PUT");

            var respuesta = await client.SendAsync(pedido);

            Assert.Equal(HttpStatusCode.NoContent, respuesta.StatusCode);
            // Single() requires exactly one header value, and the wildcard means any origin is
            // allowed.
            Assert.Equal("*", respuesta.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("PUT", respuesta.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }
    }
}
