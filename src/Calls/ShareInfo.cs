namespace AlnoLio;

// A live captions link: the share id, the key for pushing lines to it, and
// the link the viewers open.
public record ShareInfo(string id, string postKey, string link);
