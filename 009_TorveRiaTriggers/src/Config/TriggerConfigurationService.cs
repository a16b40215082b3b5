using System.Globalization;
using System.Reflection;
using System.Xml;
using NLog;
using TorveRia.Common.Interfaces;
using TorveRia.Common.PropertyValues;
using TorveRia.Triggers.Actions;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Conditions;

namespace TorveRia.Triggers.Config;

/// <summary>
/// Keeps the triggers in the current project: the "triggers" node of its XML document holds each trigger's flags,
/// its condition as <see cref="ConditionFactory"/> writes it, and its action as the action's type and settings.
/// A save also writes the node into the project's file at once when the project has one, the rest of the file
/// as it was.
/// </summary>
/// <remarks>
/// An action is stored as its type name and the values of its public properties of plain types (numbers, text,
/// flags, ids, enums), plus its text map rules. It is read back through the constructor whose parameters all have
/// a stored value, and the remaining settable properties. A trigger that cannot be read back is left out and
/// logged.
/// </remarks>
public sealed class TriggerConfigurationService : ITriggerConfigurationService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public const string NodeName = "triggers";

    private readonly Func<ILSProject?> _project;

    /// <summary>Keeps the triggers in the project the function returns (the current one).</summary>
    public TriggerConfigurationService(Func<ILSProject?> project)
    {
        _project = project;
    }

    /// <summary>The current project's file; empty while it has none.</summary>
    public string Location => _project()?.Filename ?? string.Empty;

    public IReadOnlyList<Trigger> Load()
    {
        if (_project()?.XmlDocument?.DocumentElement?.SelectSingleNode(NodeName) is not XmlElement triggers)
            return Array.Empty<Trigger>();

        var list = new List<Trigger>();
        foreach (XmlElement node in triggers.SelectNodes("Trigger")!)
        {
            try
            {
                var condition = ConditionFactory.FromXml(node["Condition"]!);
                var action = ReadAction(node["Action"]!);
                list.Add(new Trigger(condition, action,
                    bool.Parse(node.GetAttribute("logToFile")), bool.Parse(node.GetAttribute("enabled"))));
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Trigger {0} of the project {1} could not be read and is left out", list.Count, Location);
            }
        }
        return list;
    }

    public void Save(IEnumerable<Trigger> triggers)
    {
        var project = _project() ?? throw new InvalidOperationException("No project is open.");
        var doc = project.XmlDocument;
        if (doc.DocumentElement!.SelectSingleNode(NodeName) is XmlNode old)
            doc.DocumentElement.RemoveChild(old);
        var root = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement(NodeName))!;
        foreach (var trigger in triggers)
        {
            var node = doc.CreateElement("Trigger");
            node.SetAttribute("enabled", trigger.Enabled.ToString());
            node.SetAttribute("logToFile", trigger.LogToFile.ToString());
            var condition = doc.CreateElement("Condition");
            ConditionFactory.ToXml(trigger.Condition, doc, condition);
            node.AppendChild(condition);
            node.AppendChild(WriteAction(trigger.Action, doc));
            root.AppendChild(node);
        }

        if (!File.Exists(project.Filename))
            return;
        var file = new XmlDocument();
        file.Load(project.Filename);
        if (file.DocumentElement!.SelectSingleNode(NodeName) is XmlNode stored)
            file.DocumentElement.RemoveChild(stored);
        file.DocumentElement.AppendChild(file.ImportNode(root, true));
        // Written beside the file and moved over it, so a failed save leaves the last good file.
        var temp = project.Filename + ".tmp";
        file.Save(temp);
        File.Move(temp, project.Filename, overwrite: true);
    }

    private static XmlElement WriteAction(IAction action, XmlDocument doc)
    {
        var node = doc.CreateElement("Action");
        node.SetAttribute("type", PropertyTypeHelper.GetSafeTypeName(action.GetType()));
        foreach (var property in action.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length > 0)
                continue;
            if (IsPlain(property.PropertyType))
            {
                var value = property.GetValue(action);
                if (value == null)
                    continue;
                var e = doc.CreateElement(property.Name);
                e.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                node.AppendChild(e);
            }
            else if (property.GetValue(action) is IEnumerable<TextMapRule> rules)
            {
                var e = doc.CreateElement(property.Name);
                foreach (var rule in rules)
                {
                    var r = doc.CreateElement("Rule");
                    r.SetAttribute("kind", rule.Kind.ToString());
                    r.SetAttribute("min", rule.Min.ToString(CultureInfo.InvariantCulture));
                    r.SetAttribute("max", rule.Max.ToString(CultureInfo.InvariantCulture));
                    r.SetAttribute("match", rule.Match);
                    r.SetAttribute("text", rule.Text);
                    e.AppendChild(r);
                }
                node.AppendChild(e);
            }
        }
        return node;
    }

    private static IAction ReadAction(XmlElement node)
    {
        var type = PropertyTypeHelper.ResolveSafeType(node.GetAttribute("type"))
                   ?? throw new NotSupportedException($"Unknown action type '{node.GetAttribute("type")}'");
        var values = node.ChildNodes.OfType<XmlElement>()
            .Where(e => !e.HasChildNodes || e.FirstChild is XmlText)
            .ToDictionary(e => e.Name, e => e.InnerText, StringComparer.OrdinalIgnoreCase);

        // The constructor with the most parameters that all have a stored value.
        var ctor = type.GetConstructors()
            .Where(c => c.GetParameters().All(p => values.ContainsKey(p.Name!)))
            .OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault()
            ?? throw new NotSupportedException($"No constructor of {type.Name} fits the stored settings");
        var parameters = ctor.GetParameters();
        var action = (IAction)ctor.Invoke(parameters.Select(p => ReadValue(values[p.Name!], p.ParameterType)).ToArray());

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (parameters.Any(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (property.SetMethod is { IsPublic: true } && IsPlain(property.PropertyType)
                && values.TryGetValue(property.Name, out var text))
                property.SetValue(action, ReadValue(text, property.PropertyType));
            else if (property.GetValue(action) is ICollection<TextMapRule> rules && node[property.Name] is { } list)
            {
                foreach (XmlElement r in list.GetElementsByTagName("Rule"))
                    rules.Add(new TextMapRule
                    {
                        Kind = Enum.Parse<TextMapRuleKind>(r.GetAttribute("kind")),
                        Min = double.Parse(r.GetAttribute("min"), CultureInfo.InvariantCulture),
                        Max = double.Parse(r.GetAttribute("max"), CultureInfo.InvariantCulture),
                        Match = r.GetAttribute("match"),
                        Text = r.GetAttribute("text")
                    });
            }
        }
        return action;
    }

    private static bool IsPlain(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid)
               || type == typeof(decimal);
    }

    private static object ReadValue(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string))
            return text;
        if (type.IsEnum)
            return Enum.Parse(type, text);
        if (type == typeof(Guid))
            return Guid.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
