using System.Windows.Input;

namespace DalveTra.WpfCore.Guide;

/// <summary>
/// 路径对
/// </summary>
public class Path
{
    /// <summary>
    /// 内容
    /// </summary>
    public string Content { get; }

    /// <summary>
    /// 执行的命令
    /// </summary>
    public ICommand Command { get; }

    /// <summary>
    /// Path的构造函数
    /// </summary>
    /// <param name="content">内容</param>
    /// <param name="command">执行的命令</param>
    public Path(string content, ICommand command) 
    {
        Content = content;
        Command=command;
    }
}
