namespace AlnoLio;

// One saved call in the Saved calls list. At namespace level because
// MainWindow has a method called SavedRow. Times are local.
public record SavedRow(string id, string name, DateTime started, DateTime ended, bool keep, DateTime? deleteAfter);
