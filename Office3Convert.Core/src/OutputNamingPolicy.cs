/*
 * Checks and renders output naming templates built from the tokens {name}, {stem}, {folder} and
 * {index}, where only index may carry a zero-padding format. Validate replaces each token with a
 * placeholder and rejects leftover braces, an over-long template or a result that is not a valid
 * file name. Format checks the template again, picks the input file that gives stem and folder,
 * fills the tokens and keeps the file extension of the generated name. Each bad template or
 * rendered name is reported as an ArgumentException.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Office3Convert.Core;

public static class OutputNamingPolicy
{
    /// <summary>
    /// The format group allows one to eight zeros, such as {index:000}; any other text inside
    /// braces does not match and is left in place.
    /// </summary>
    static readonly Regex Tokens = new(
        @"\{(?<name>name|stem|folder|index)(?::(?<format>0{1,8}))?\}",
        RegexOptions.CultureInvariant);

    public static void Validate(string template)
    {
        if (string.IsNullOrWhiteSpace(template)) return;
        if (template.Length > 160)
            throw new ArgumentException(UiText.T("输出命名模板最多160字符。"));
        var probe = Tokens.Replace(template, match =>
        {
            if (match.Groups["format"].Success && match.Groups["name"].Value != "index")
                throw new ArgumentException(UiText.T("只有index支持零填充格式。"));
            // The placeholder lets the template's literal text be checked as a file name before
            // any real values exist.
            return "output";
        });
        // A brace left after replacement means a token outside the supported set or an unbalanced
        // brace.
        if (probe.Contains('{') || probe.Contains('}'))
            throw new ArgumentException(UiText.T("模板只支持{name}、{stem}、{folder}、{index}或{index:000}。"));
        OutputNameValidator.ValidateLeaf(probe, "output naming template");
        ValidateWindowsName(probe);
    }

    internal static string Format(ConversionRequest request, string generatedName, bool directory, int ordinal)
    {
        if (string.IsNullOrWhiteSpace(request.OutputNamingTemplate)) return generatedName;
        // The template is checked again at each call, so an invalid template stops the output even
        // if it was never validated up front.
        Validate(request.OutputNamingTemplate);
        var input = request.InputFiles.FirstOrDefault() ?? "input";
        // For per-input operations the input whose safe stem is the longest prefix of the generated
        // name supplies stem and folder; otherwise the first input is used.
        if (!request.Operation.CombinesInputs())
            input = request.InputFiles.Where(path =>
                Path.GetFileNameWithoutExtension(generatedName)
                    .StartsWith(PathHelpers.SafeFileStem(path), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(path => PathHelpers.SafeFileStem(path).Length).FirstOrDefault() ?? input;
        var suffix = directory ? "" : Path.GetExtension(generatedName);
        var name = directory ? generatedName : Path.GetFileNameWithoutExtension(generatedName);
        var folder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(input))?
            .TrimEnd(Path.DirectorySeparatorChar)) ?? "source";
        var rendered = Tokens.Replace(request.OutputNamingTemplate, match => match.Groups["name"].Value switch
        {
            "name" => name,
            "stem" => PathHelpers.SafeFileStem(input),
            "folder" => folder,
            "index" => ordinal.ToString(match.Groups["format"].Success ? match.Groups["format"].Value : "0",
                CultureInfo.InvariantCulture),
            _ => throw new ArgumentException("Unknown output naming token."),
        }) + suffix;
        OutputNameValidator.ValidateLeaf(rendered, "generated output name");
        ValidateWindowsName(rendered);
        return rendered;
    }

    static void ValidateWindowsName(string name)
    {
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.EndsWith(" ", StringComparison.Ordinal) || name.EndsWith(".", StringComparison.Ordinal) ||
            Regex.IsMatch(name.Split('.')[0].TrimEnd(' '), "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new ArgumentException(UiText.T("输出模板生成了无效的Windows文件名。"));
    }
}
