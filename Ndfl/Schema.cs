/*
 * Defines the column layout of the output, the attribute keys read from the XML, and helpers for
 * reading attributes and parsing and formatting numbers. The label/key tables pair a display
 * caption with the attribute name it is filled from, and the Oblig and Calc tables are extended
 * with generated per-term and per-month entries. Metadata collects the file-level attributes in
 * one flat dictionary, with one dictionary per ОбязНА or РасчСумНал block.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ndfl;

static class Schema
{
    // 6-NDFL files are windows-1251, which .NET reads only through the code pages provider.
    static Schema() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// 40 captions, whose order CsvRows.Render follows cell by cell.
    /// </summary>
    internal static readonly string[] Headers =
    [
        "№ справки", "Корректировка", "ИНН физлица", "Фамилия", "Имя", "Отчество", "Дата рождения", "Статус", "Гражданство", "Код документа", "Серия и номер",
        "Ставка, %", "КБК", "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь",
        "Доход по ставке и КБК", "Налоговая база", "Налог исчислен", "Налог удержан", "Фикс. авансы", "Налог на прибыль к зачёту",
        "Налог иностранного государства", "Налог удержан излишне", "Налог неудержанный", "Доход, с которого не удержан налог", "Коды доходов",
        "Итого за 12 месяцев", "РАСЧЕТ РАЗНИЦА Сумма по месяцам и Доход из справки", "Налог расчётный", "РАСЧЕТ РАЗНИЦА Налог исчислен и Налог удержан"
    ];
    internal static readonly string[] TotalKeys = ["СумДохОбщ", "НалБаза", "НалИсчисл", "НалУдерж", "АвансПлатФикс", "СумНалПрибЗач", "СумНалИнГос", "НалУдержЛиш", "СумНеУдНал", "СумДохНеУдерж"];
    internal static readonly (string Label, string Key)[] Meta =
    [
        ("Идентификатор файла", "ИдФайл"), ("Версия формата", "ВерсФорм"), ("Версия программы", "ВерсПрог"), ("Код формы", "КНД"), ("Дата документа", "ДатаДок"),
        ("Код периода", "Период"), ("Отчётный год", "ОтчетГод"), ("Код налогового органа", "КодНО"), ("Номер корректировки", "НомКорр"),
        ("Код места представления", "ПоМесту"), ("ОКТМО", "ОКТМО"), ("Наименование организации", "НаимОрг"), ("ИНН организации", "ИННЮЛ"),
        ("КПП организации", "КПП"), ("Признак подписанта", "ПрПодп"), ("ФИО подписанта", "ФИО")
    ];
    /// <summary>
    /// 15 entries: three fixed ones plus six terms each for withheld and returned tax, for example
    /// СумНал1Срок and СумНалВоз1Срок.
    /// </summary>
    internal static readonly (string Label, string Key)[] Oblig =
    [
        new("КБК", "КБК"), new("Налог удержанный", "СумНалУд"), new("Налог возвращённый", "СумНалВоз"),
        .. Enumerable.Range(1, 6).Select(i => ($"Удержанный налог, срок {i}", $"СумНал{i}Срок")),
        .. Enumerable.Range(1, 6).Select(i => ($"Возвращённый налог, срок {i}", $"СумНалВоз{i}Срок"))
    ];
    /// <summary>
    /// 29 entries: 14 fixed, 3 fixed, and twice the six keys produced by Periods.
    /// </summary>
    internal static readonly (string Label, string Key)[] Calc =
    [
        new("Ставка, %", "Ставка"), new("КБК", "КБК"), new("Количество физических лиц", "КолФЛ"), new("Количество ВКС", "КолКвал"), new("Сумма начисленного дохода", "СумНачислНач"),
        new("Начисленный доход ВКС", "СумНачислКвал"), new("Сумма вычетов", "СумВыч"), new("Налоговая база", "НалБаза"), new("Исчисленный налог", "СумНалИсч"),
        new("Исчисленный налог ВКС", "СумНалИсчКвал"), new("Фиксированные авансовые платежи", "СумФикс"), new("Налог на прибыль к зачёту", "СумНалПриб"),
        new("Налог иностранного государства", "СумНалИнГос"), new("Удержанный налог", "СумНалУдерж"),
        .. Periods("СумНалУдерж", "Удержано"),
        new("Неудержанный налог", "СумНалНеУдерж"), new("Излишне удержанный налог", "СумНалИзлУдерж"), new("Возвращённый налог", "СумНалВозвр"),
        .. Periods("СумНалВозвр", "Возвращено")
    ];

    /// <summary>
    /// DTDs are rejected and no external resources are resolved; skipping whitespace and comments
    /// lets the conversion loop see mostly elements and end tags. Calling Reader runs the static
    /// constructor first, so the code page is available when the reader detects the declared
    /// encoding.
    /// </summary>
    internal static XmlReader Reader(Stream input) => XmlReader.Create(input, new()
    {
        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreWhitespace = true
    });
    /// <summary>
    /// A missing element or attribute yields "", so callers can chain lookups through absent
    /// parents.
    /// </summary>
    internal static string A(XElement? e, string key) => (string?)e?.Attribute(key) ?? "";
    /// <summary>
    /// Matches on the local name only, so a namespace prefix on the child does not matter.
    /// </summary>
    internal static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// Only digits, a leading sign and a point are accepted: "-12.50" gives -12.50, an empty string
    /// gives 0, and "1,5" or "1e3" throws FormatException.
    /// </summary>
    internal static decimal Money(string s) => s.Length == 0 ? 0 : decimal.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    internal static decimal? CertificateNumber(string value)
    {
        if (value.Length == 0) return null;
        // Any character other than an ASCII digit is rejected, and leading zeros are lost in the
        // result: "0042" gives 42.
        if (!decimal.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out decimal number)
            || number is < 0 or > 999_999_999_999_999m || value.Any(c => c < '0' || c > '9'))
            throw new InvalidDataException($"Некорректный номер справки '{value}': ожидается целое неотрицательное число до 15 значащих цифр.");
        return number;
    }
    /// <summary>
    /// Prints without trailing zeros or exponent, using a point: 1234.50m gives "1234.5" and 100m
    /// gives "100".
    /// </summary>
    internal static string D(decimal d) => d.ToString("0.############################", CultureInfo.InvariantCulture);

    internal static Dictionary<string, string> Attributes(XElement e, bool descendants = false)
    {
        Dictionary<string, string> r = [];
        // With descendants, attributes of nested elements are included in document order, so a
        // later element's attribute overwrites an earlier one with the same local name.
        foreach (XElement item in descendants ? e.DescendantsAndSelf() : [e]) foreach (XAttribute a in item.Attributes().Where(a => !a.IsNamespaceDeclaration)) r[a.Name.LocalName] = a.Value;
        return r;
    }

    internal static string Get(Dictionary<string, string> d, string k) => d.GetValueOrDefault(k, "");

    /// <summary>
    /// Yields six keys for the three months, for example СумНалУдерж1Мес and СумНалУдерж23_1Мес for
    /// the first month.
    /// </summary>
    private static IEnumerable<(string Label, string Key)> Periods(string k, string label)
    {
        for (int i = 1; i <= 3; i++)
        {
            yield return ($"{label}, месяц {i}, 1–22", $"{k}{i}Мес");
            yield return ($"{label}, месяц {i}, с 23-го числа", $"{k}23_{i}Мес");
        }
    }
}

sealed class Metadata
{
    /// <summary>
    /// Later values overwrite earlier ones with the same key, whether they come from attributes or
    /// from Merge.
    /// </summary>
    internal Dictionary<string, string> Values { get; } = [];
    /// <summary>
    /// One dictionary per ОбязНА block, in document order.
    /// </summary>
    internal List<Dictionary<string, string>> Oblig { get; } = [];
    internal List<Dictionary<string, string>> Calc { get; } = [];

    internal void Merge(Dictionary<string, string> data)
    {
        foreach ((string key, string value) in data) Values[key] = value;
    }
}
