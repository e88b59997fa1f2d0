/*
 * Three map enums: Categoria with seven values, Lado with two and Modificador with three.
 */
namespace PRIRONOR.Map
{
	public enum Categoria
	{
		Marcas,
		Jefes,
		Tumbas,
		Camas,
		Jugadores,
		Eventos,
		Otros
	}

	public enum Lado
	{
		Derecha,
		Izquierda
	}

	public enum Modificador
	{
		Ctrl,
		Alt,
		Shift
	}
}
