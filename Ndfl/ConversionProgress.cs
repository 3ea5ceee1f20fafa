namespace Ndfl
{
	/// Состояние конвертации: фаза, сколько байт обработано из общего размера,
	/// сколько встречено сертификатов/строк, сколько файлов, прошедшее время в секундах.
	public sealed record ConversionProgress(string Phase, long Bytes, long Size, long Certificates, long Rows, int Files, double Seconds);
}
