/*
 * Builds the file trees the front end shows from a parsed directory. GetDtoFromDirectory copies
 * the physical tree with every file marked unchanged, and MarkChangeFiles later overlays diff
 * states on it by path. For the architecture view, GetArchitectureModelFromDirectory first sorts
 * each file into a layer by its extension and by which configured folder holds it.
 * GetProjectFileTreeFromArchitectureModel then renders that model as a tree of non-empty folders.
 * Every folder test goes through IsUnder, a case-insensitive prefix match on normalized paths.
 */
using App.Local.Utilities;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using DomainEnum = Contracts.Domain.Logic.Enum;

namespace App.Local.Engines;

/// <summary>
/// Turns a parsed project folder into the trees the front end shows: the physical tree as it is on
/// disk, and the architecture tree that groups files by layer (views, stores, components; and per
/// service managers, engines, accessors, utilities; contracts and enums) using the folders named
/// in the GlobalSystemContext. File paths stay project-relative with '/'.
/// </summary>
public class ArchitectureEngine
{
    /// <summary>
    /// Compared with the lowercased extension, so "App.TSX" counts as front end; files with any
    /// other extension are left out of the architecture model.
    /// </summary>
    private static readonly string[] CSharpExtensions = { ".cs" };
    private static readonly string[] FrontEndExtensions = { ".ts", ".tsx", ".js", ".jsx", ".vue", ".svelte" };

    /// <summary>
    /// Recursive copy: FilePath keeps the node's RelativePath as it is, and every file starts as
    /// NoChanges.
    /// </summary>
    public FileTreeDirectoryDto GetDtoFromDirectory(DirectoryNode node)
    {
        return new FileTreeDirectoryDto
        {
            Name = node.Name,
            Files = node.Files.Select(f => new FileTreeFileDto
            {
                Name = f.Name,
                FilePath = f.RelativePath,
                DiffState = DiffType.NoChanges
            }).ToList(),
            Subdirectories = node.Subdirectories.Select(GetDtoFromDirectory).ToList()
        };
    }

    /// <summary>
    /// Sets DiffState on every file whose path is in the map (keys are repo-relative with '/',
    /// compared without case); the rest get NoChanges. The tree is changed in place and returned.
    /// </summary>
    public FileTreeDirectoryDto MarkChangeFiles(FileTreeDirectoryDto tree, Dictionary<string, DiffType> changedFiles)
    {
        // Keys are normalized and stripped of a leading '/', so "/src/App.tsx" and "src/app.tsx"
        // land on the same entry; if two inputs collapse to one key, the later one in enumeration
        // wins.
        var map = new Dictionary<string, DiffType>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, diffType) in changedFiles)
            map[PathUtility.NormalizePath(path).TrimStart('/')] = diffType;

        void Mark(FileTreeDirectoryDto dir)
        {
            foreach (var file in dir.Files)
            {
                // Files not in the map are reset to NoChanges, so marking again with a smaller map
                // clears earlier marks.
                file.DiffState = map.TryGetValue(PathUtility.NormalizePath(file.FilePath).TrimStart('/'), out var state)
                    ? state
                    : DiffType.NoChanges;
            }
            foreach (var sub in dir.Subdirectories)
                Mark(sub);
        }

        Mark(tree);
        return tree;
    }

    public ArchitectureModel GetArchitectureModelFromDirectory(DirectoryNode node, GlobalSystemContext global)
    {
        var model = new ArchitectureModel();
        // Each configured service gets an entry up front, so a service without files still appears
        // in the model; services sharing a name collapse into one entry.
        foreach (var service in global.Services)
            model.Services[service.Name] = new ServiceArchitecture();

        foreach (var file in AllFiles(node))
        {
            var path = PathUtility.NormalizePath(file.RelativePath);
            var name = Path.GetFileNameWithoutExtension(file.Name);
            var ext = Path.GetExtension(file.Name).ToLowerInvariant();

            // Front-end files are tested against views, then stores, then components, and the
            // first match wins; a file under none of them is dropped.
            if (FrontEndExtensions.Contains(ext))
            {
                if (IsUnder(path, global.ReactViewsRelative))
                    model.Views.Add(new View { Name = name, FilePath = path });
                else if (IsUnder(path, global.ReactStoresRelative))
                    model.Stores.Add(new Store { Name = name, FilePath = path });
                else if (IsUnder(path, global.ReactComponentsRelative))
                    model.Components.Add(new Component { Name = name, FilePath = path });
                continue;
            }

            if (!CSharpExtensions.Contains(ext))
                continue;

            // The name drops the extension, e.g. "OrderManager.cs" gives "OrderManager";
            // Visibility stays at its default.
            var cls = new Class { Name = name, FilePath = path, Visibility = default };

            // The first service, in configured order, whose layer folders hold the file claims it;
            // inside it the layer is chosen as managers, engines, accessors, and otherwise
            // utilities, since the match came from one of those four.
            var service = global.Services.FirstOrDefault(s =>
                IsUnder(path, s.ManagersRelative) || IsUnder(path, s.EnginesRelative) ||
                IsUnder(path, s.AccessorsRelative) || IsUnder(path, s.UtilitiesRelative));
            if (service is not null)
            {
                var layers = model.Services[service.Name];
                if (IsUnder(path, service.ManagersRelative)) layers.Managers.Add(new Manager { Class = cls });
                else if (IsUnder(path, service.EnginesRelative)) layers.Engines.Add(new Engine { Class = cls });
                else if (IsUnder(path, service.AccessorsRelative)) layers.Accessors.Add(new Accessor { Class = cls });
                else layers.Utilities.Add(new Utility { Class = cls });
                continue;
            }

            // C# files outside every service go to enums if under the enums folder, else to
            // contracts if under any of the four contract folders; any other file is not recorded.
            if (IsUnder(path, global.EnumsDirRelative))
            {
                model.Enums.Add(new DomainEnum { Name = name, FilePath = path });
                continue;
            }

            if (IsUnder(path, global.DtosDirRelative) || IsUnder(path, global.LogicDirRelative) ||
                IsUnder(path, global.DatabaseDirRelative) || IsUnder(path, global.ContractsDomainDirRelative))
            {
                // Every contract is recorded as Dto, whichever of the four folders matched.
                model.Contracts.Add(new Contract { Kind = ContractKind.Dto, Class = cls });
            }
        }

        return model;
    }

    /// <summary>
    /// Root (named after the project folder) → "Front End" {Views, Stores, Components} and
    /// "Back End" {one folder per service with Managers, Engines, Accessors, Utilities; Contracts;
    /// Enums}. Empty folders are left out.
    /// </summary>
    public FileTreeDirectoryDto GetProjectFileTreeFromArchitectureModel(ArchitectureModel model, string root)
    {
        // The trailing separator is removed first, so "/repos/shop/" gives "shop" rather than an
        // empty name.
        var rootDir = new FileTreeDirectoryDto { Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) };

        var frontEnd = new FileTreeDirectoryDto { Name = "Front End" };
        AddFolder(frontEnd, "Views", model.Views.Select(v => v.FilePath));
        AddFolder(frontEnd, "Stores", model.Stores.Select(s => s.FilePath));
        AddFolder(frontEnd, "Components", model.Components.Select(c => c.FilePath));

        var backEnd = new FileTreeDirectoryDto { Name = "Back End" };
        // Service folders follow the dictionary's enumeration order, and a service with files in
        // no layer gets no folder.
        foreach (var (serviceName, service) in model.Services)
        {
            var serviceDir = new FileTreeDirectoryDto { Name = serviceName };
            AddFolder(serviceDir, "Managers", service.Managers.Select(m => m.Class.FilePath));
            AddFolder(serviceDir, "Engines", service.Engines.Select(e => e.Class.FilePath));
            AddFolder(serviceDir, "Accessors", service.Accessors.Select(a => a.Class.FilePath));
            AddFolder(serviceDir, "Utilities", service.Utilities.Select(u => u.Class.FilePath));
            if (serviceDir.Subdirectories.Count > 0)
                backEnd.Subdirectories.Add(serviceDir);
        }
        // Contracts and Enums come after the service folders inside Back End.
        AddFolder(backEnd, "Contracts", model.Contracts.Select(c => c.Class.FilePath));
        AddFolder(backEnd, "Enums", model.Enums.Select(e => e.FilePath));

        if (frontEnd.Subdirectories.Count > 0) rootDir.Subdirectories.Add(frontEnd);
        if (backEnd.Subdirectories.Count > 0) rootDir.Subdirectories.Add(backEnd);
        return rootDir;
    }

    /// <summary>
    /// Null or empty paths are skipped, files are sorted case-insensitively by full path, and the
    /// folder is added only when at least one file remains.
    /// </summary>
    private static void AddFolder(FileTreeDirectoryDto parent, string name, IEnumerable<string?> filePaths)
    {
        var files = filePaths
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => new FileTreeFileDto { Name = Path.GetFileName(p!), FilePath = p!, DiffState = DiffType.NoChanges })
            .OrderBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (files.Count > 0)
            parent.Subdirectories.Add(new FileTreeDirectoryDto { Name = name, Files = files });
    }

    /// <summary>
    /// Depth-first and lazy: a directory's own files come before those of its subdirectories.
    /// </summary>
    private static IEnumerable<FileEntry> AllFiles(DirectoryNode node)
    {
        foreach (var file in node.Files)
            yield return file;
        foreach (var sub in node.Subdirectories)
            foreach (var file in AllFiles(sub))
                yield return file;
    }

    /// <summary>
    /// A blank folder setting never matches, so an unset layer collects nothing. Trimming slashes
    /// and appending one makes "src/views" match "src/views/Home.tsx" but not
    /// "src/viewsOld/Home.tsx"; case is ignored.
    /// </summary>
    private static bool IsUnder(string path, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var prefix = PathUtility.NormalizePath(folder).Trim('/') + "/";
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
