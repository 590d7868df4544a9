-- Tables that the controllers in src/Controllers/Personas.cs read and write.
CREATE TABLE alumnos (
    id serial PRIMARY KEY,
    dni integer,
    apellido text,
    nombre text,
    "cursoLetra" text,
    "cursoNumero" integer
);

CREATE TABLE docentes (
    id serial PRIMARY KEY,
    dni integer,
    apellido text,
    nombre text,
    materia text,
    "año" integer
);
