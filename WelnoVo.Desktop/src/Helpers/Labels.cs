namespace WelnoVo.Desktop.Helpers;

/// <summary>Libellés français des valeurs de tâche, comme TaskEditDialog les présente.</summary>
public static class Labels
{
    public static string Priority(string priority) => priority switch
    {
        "important" => "Haute",
        "medium" => "Moyenne",
        _ => "Basse",
    };

    public static string Status(string status) => status switch
    {
        "in_progress" => "En cours",
        "done" => "Terminée",
        _ => "À faire",
    };
}
