using System.Collections.Generic;

namespace Ndfl
{
	/// Контрольная строка разбивки по одной части: сколько сертификатов, сколько строк разворота,
	/// сумма по месяцам, декларируемая сумма, сколько неувязок.
	public sealed record PartReport(string File, long Certificates, long Rows, decimal MonthlyTotal, decimal DeclaredTotal, long Mismatches);

	/// Итог конвертации: источник, счётчики сертификатов и строк, суммы по месяцам и декларируемая,
	/// число расхождений, время в секундах и разбивка по частям.
	public sealed record ConversionReport(string Source, long Certificates, long Rows,
		decimal MonthlyTotal, decimal DeclaredTotal, long Mismatches, double Seconds, List<PartReport> Parts);

	/// Результат конвертации: папка с готовыми файлами и контрольный отчёт по сборке.
	public sealed record ConversionResult(string Folder, ConversionReport Report);

	/// Результат форматирования XML: папка и имя готового файла, число справок, время в секундах.
	public sealed record FormatResult(string Folder, string File, long Certificates, double Seconds);
}
