<%@ Control LinePragmas="false" %>
cached.ascx rendered at <%= DateTime.Now.ToString("HH:mm:ss.fff") %>
