# LANMETO-Tool.ps1: lugar del codigo propio de la herramienta, que este repo no trae.
# Por ahora solo muestra el aviso con lo que le pasa el lanzador.
"LANMETO-Tool $env:LANMETO_BUILD"
$aviso = "Actualizacion: $env:LANMETO_ACT_ESTADO"
if ($env:LANMETO_ACT_DESDE) { $aviso += " (desde $env:LANMETO_ACT_DESDE)" }
$aviso
"Datos en: $env:LANMETO_DATOS"
