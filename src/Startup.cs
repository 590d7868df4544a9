/*
 * Registers controllers, a CORS policy and Swagger generation. It then builds the request pipeline
 * in order: HTTPS redirection, CORS, plain-text bodies for error statuses, routing, authorization,
 * Swagger and controller endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using System;

namespace ListaWebApi
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();

            services.AddCors(options =>
            {
                options.AddPolicy("listaCORS", builder =>
                {
                    // Allows any origin and header, plus the four verbs that the controllers use.
                    builder.WithOrigins("*").WithHeaders("*").WithMethods("GET", "POST", "PUT", "DELETE");
                });
            });

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "LISTA_PERSONAS", Description = "Un API web para mantener la Lista de Personas." , Version = "v1" });
                // Four nested request classes share the name ParInsPer. Replacing the nested-type
                // '+' in the full name gives distinct ids such as
                // ListaWebApi.Controllers.InsertarAlumno.ParInsPer.
                c.CustomSchemaIds(type => type.FullName.Replace('+', '.'));
            });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {

            app.UseHttpsRedirection();

            app.UseCors("listaCORS");
            
            // Fills any error response that has no body, not only a 404 from an unknown route,
            // with this plain-text message.
            app.UseStatusCodePages(async context =>
            {
                context.HttpContext.Response.ContentType = "text/plain";
                await context.HttpContext.Response.WriteAsync("Recurso no encontrado.");
            });

            app.UseRouting();

            app.UseAuthorization();
            
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                // Points the UI at the v1 document registered in ConfigureServices; the name must
                // match "v1".
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "LISTA_PERSONAS v1");
            });

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
