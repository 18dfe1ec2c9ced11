/*
 * Shows a remote resource hierarchy as a TreeView whose nodes load their children lazily on
 * background threads. Selecting a node requests its children at high priority, and expanding one
 * prefetches its grandchildren at normal priority. GetNodeChildren starts a thread when fewer than
 * five are running and otherwise queues the node. A worker fetches the folder listing as XML,
 * builds child nodes off-screen, then uses Invoke to reach GettingChildNodesComplete on the UI
 * thread, which attaches them and starts the next queued node. Queues and counters are shared
 * under lock(this), and progress goes to the delegate given to Init.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Autodesk.Buzzsaw.BzLocation.Component;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Text;
using System.Threading;


namespace Autodesk.Buzzsaw.BzLocation
{
    class ProjectPointTree : TreeView
    {
        public delegate void NodeLoadStatusDelegate(float percentDone);
        public delegate void GettingChildNodesCompleteDelegate(PPTreeNode node);

        ILogin                      _login;
        /// <summary>
        /// Cap on worker threads running at once; further requests wait in _nodesWaitingToProcess.
        /// </summary>
        const int             MAX_BACKGROUND_THREADS = 5;

        bool                        _bShowFiles = true;
        /// <summary>
        /// Nodes waiting for a thread are started from index 0, so high-priority requests inserted
        /// at the front run first.
        /// </summary>
        ArrayList                   _nodesWaitingToProcess = new ArrayList();
        /// <summary>
        /// Nodes whose worker thread has started but whose results have not yet been attached.
        /// </summary>
        ArrayList                   _nodesProcessing = new ArrayList();
        int                           _nBackgroundThreads = 0;
        NodeLoadStatusDelegate      _statusDelegate;
        /// <summary>
        /// Finished fetches in the current batch. Reset to zero when a request arrives with both
        /// lists empty, so progress starts over.
        /// </summary>
        int                                _threadsCompleted = 0;

        public PROJECTPOINTCLIENTLib.IPPResource SelectedResource
        {
            get
            {
                // Requires a selected node. The resource is opened lazily and is null if logging
                // in or the lookup failed.
                return ((PPTreeNode)SelectedNode).PPResource;
            }
        }

        public string SelectedResourcePath
        {
            get
            {
                // ResourceLocation already has a leading slash, so a node at "Site1/Docs" yields
                // "/Site1/Docs/".
                return ((PPTreeNode)SelectedNode).ResourceLocation + "/";
            }
        }

        public ProjectPointTree()
        {
            this.AfterSelect += new TreeViewEventHandler(AfterNodeSelected);
            this.AfterExpand += new TreeViewEventHandler(AfterNodeExpanded);

            HandleDestroyed += new EventHandler(_DestroyedHandler);
        }

        /// <summary>
        /// Must run before any node is selected or expanded. It stores the login and status
        /// delegate that later fetches and every progress update use, and each call adds one root
        /// node.
        /// </summary>
        public void Init(string rootUrl, string displayName, PROJECTPOINTCLIENTLib.PPResourceType rootType, ILogin login, bool bShowFiles, NodeLoadStatusDelegate statusDel)
        {
            _login = login;
            _bShowFiles = bShowFiles;
            _statusDelegate = statusDel;

            Nodes.Add(new PPTreeNode(this, rootUrl, displayName, _login, _bShowFiles, rootType));
        }

        private void AfterNodeSelected(object sender, TreeViewEventArgs e)
        {
            PPTreeNode  node = (PPTreeNode) e.Node;

            node.FillInChildren(true);
        }

        private void AfterNodeExpanded(object sender, TreeViewEventArgs e)
        {
            PPTreeNode node = (PPTreeNode)e.Node;

            // Update repaints the newly expanded level before the grandchild requests are queued.
            Update();
            node.FillInChildrensChildren();
        }

        void _updateStatus()
        {
            // Progress is completed / (completed + running + waiting). With 5 done, 2 running and
            // 3 waiting it reports 0.5; with nothing recorded it reports 0.
            int     total = _nodesProcessing.Count + _nodesWaitingToProcess.Count;
            float   percentDone = 0;

            if (total + _threadsCompleted > 0)
            {
                percentDone = (float) _threadsCompleted / (total + _threadsCompleted);
            }

            // DynamicInvoke calls the delegate synchronously on the current thread, so a null
            // delegate from Init throws here.
            _statusDelegate.DynamicInvoke(new object[]{ percentDone});
        }

        public void GettingChildNodesComplete(PPTreeNode node)
        {
            // Runs on the UI thread through the worker's Invoke, so the nodes are added to the
            // tree here rather than on the worker.
            node.AddNewNodes();
            Update();

            lock(this)
            {
                _threadsCompleted++;
                node.WorkerThread = null;
                // The slot is freed before the next queued node starts, and _StartThread takes it
                // again, so no more than MAX_BACKGROUND_THREADS run at once.
                _nBackgroundThreads--;

                //remove this node from the processing list
                int index = _GetNodeInList(_nodesProcessing, node);

                if (index >= 0)
                {
                    _nodesProcessing.RemoveAt(index);
                }

                //if we have a background thread available,
                //start it on the next node
                if (_nodesWaitingToProcess.Count > 0)
                {
                    PPTreeNode  nextNode = (PPTreeNode) _nodesWaitingToProcess[0];

                    _nodesWaitingToProcess.RemoveAt(0);
                    _StartThread(nextNode);
                }

                _updateStatus();
            }
        }

        /// <summary>
        /// Called from the UI thread when a node's children are requested. A free slot starts the
        /// fetch at once, whatever the priority. When all slots are busy, a high-priority node is
        /// moved to, or inserted at, the front of the queue. A normal request only appends a node
        /// not already queued, so prefetching never demotes a node that selection promoted.
        /// </summary>
        public void GetNodeChildren(PPTreeNode node, bool bHighPriority)
        {
            lock(this)
            {
                if (_nodesProcessing.Count + _nodesWaitingToProcess.Count == 0)
                {
                    // An idle tree starts a new batch, so the progress ratio counts only this
                    // round of fetches.
                    _threadsCompleted = 0;
                }

                _updateStatus();

                if (_nBackgroundThreads < MAX_BACKGROUND_THREADS)
                {
                    _StartThread(node);
                }
                else
                {
                    int     curPriority = _GetNodeInList(_nodesWaitingToProcess, node);

                    if (bHighPriority)
                    {
                        if (curPriority >= 0)
                        {
                            _nodesWaitingToProcess.RemoveAt(curPriority);
                        }


                        ProjectPointTree.Log("Queuing High Priority thread for " + node.Text);
                        _nodesWaitingToProcess.Insert(0, node);
                    }
                    else
                    {
                        if (curPriority < 0)
                        {
                            ProjectPointTree.Log("Queuing thread for " + node.Text);
                            _nodesWaitingToProcess.Add(node);
                        }
                    }
                }
            }
        }

        private void _DestroyedHandler(object obj, EventArgs e)
        {
            // The workers are aborted from a separate thread so this handler returns without
            // waiting for lock(this).
            Thread th = new Thread(new ThreadStart(_KillWorkerThreads));

            th.Start();
        }

        private void _KillWorkerThreads()
        {
            lock(this)
            {
                // Only started threads are aborted; queued nodes never got one.
                foreach (PPTreeNode node in _nodesProcessing)
                {
                    if (node.WorkerThread != null)
                    {
                        node.WorkerThread.Abort();
                    }
                }
            }
        }

        private int _GetNodeInList(ArrayList nodeList, PPTreeNode node)
        {
            // Matches by reference, not by text, and returns -1 when the node is absent.
            for (int index=0; index<nodeList.Count; index++)
            {
                if (node == nodeList[index])
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Callers hold lock(this). The node is marked InProcess before its thread starts, so
        /// FillInChildren ignores further requests for it while it runs. Queued nodes stay
        /// ChildrenRequested and can still be promoted.
        /// </summary>
        private void _StartThread(PPTreeNode node)
        {
            ProjectPointTree.Log("Starting thread for " + node.Text);
            Thread  th = new Thread(new ThreadStart(node.FillInChildrenThreadProc));
            node.WorkerThread = th;
            node.ChildState = PPTreeNode.ChildStateEnum.InProcess;
            _nodesProcessing.Add(node);
            th.Start();
            _nBackgroundThreads++;
            _updateStatus();
        }

        internal class PPTreeNode : TreeNode
        {
            /// <summary>
            /// A node moves from ChildrenNotRequested to ChildrenRequested when asked for, to
            /// InProcess when its thread starts, and to Done once AddNewNodes attaches the results.
            /// After that it is never fetched again.
            /// </summary>
            public enum ChildStateEnum { ChildrenNotRequested, ChildrenRequested, InProcess, Done };

            PROJECTPOINTCLIENTLib.IPPResource   _PPResource;

            PROJECTPOINTCLIENTLib.PPResourceType _nodeType;
            string _resourceLocation ="";
            ChildStateEnum                      _childState;
            /// <summary>
            /// Filled by the worker thread, then read by AddNewNodes on the UI thread once the
            /// worker's Invoke runs.
            /// </summary>
            ArrayList                           _newNodeArray = new ArrayList();
            ILogin                              _login;
            bool                                _bShowFiles;
            ProjectPointTree                    _tree;
            Thread                              _workerThread;

            public Thread WorkerThread
            {
                get
                {
                    return _workerThread;
                }
                set
                {
                    _workerThread = value;
                }
            }

            public ChildStateEnum ChildState
            {
                get
                {
                    return _childState;
                }
                set
                {
                    _childState = value;
                }
            }

            public string ResourceLocation
            {
                get
                {
                    string  location = _resourceLocation;

                    // Requires a non-empty location; only a missing leading slash is added.
                    if (location[0] != '/')
                    {
                        location = "/" + location;
                    }

                    return location;
                }
            }

            public PROJECTPOINTCLIENTLib.IPPResource PPResource
            {
                get
                {
                    // The resource is opened on first use, with a fresh session logged in using
                    // the node's stored credentials. Any failure leaves it null, and the next read
                    // tries again.
                    if (_PPResource == null)
                    {
                        try
                        {
                            PROJECTPOINTCLIENTLib.IPPSession ppSession = new PROJECTPOINTCLIENTLib.PPSessionClass();

                            ppSession.LogIn(_login.UserName, _login.Password, _login.ActualUrl);

                            string resourcePath = _resourceLocation;

                            // The path is cut after the first occurrence of the site name. With
                            // SiteName "Site1", "/Site1/Projects/A" becomes "/Projects/A"; without
                            // a match, the whole location is used.
                            int     siteNamePosition = _resourceLocation.IndexOf(_login.SiteName);
                            if (siteNamePosition >= 0)
                            {
                                resourcePath = _resourceLocation.Substring(siteNamePosition + _login.SiteName.Length);
                            }

                            if (resourcePath.Length == 0  ||  resourcePath[0] != '/')
                            {
                                resourcePath = "/" + resourcePath;
                            }

                            _PPResource = ppSession.GetResource(resourcePath);
                        }
                        catch (Exception )
                        {
                        }
                    }
                    return _PPResource;
                }
            }

            public PPTreeNode(ProjectPointTree tree, string resourceLocation, string displayName, ILogin login, bool bShowFiles, PROJECTPOINTCLIENTLib.PPResourceType resourceType) : base (displayName)
            {
                _tree = tree;
                _resourceLocation = resourceLocation;
                _login = login;
                _bShowFiles = bShowFiles;

                _nodeType = resourceType;
                // Picks the tree image by resource type. File icons are set only when files are
                // shown, and types without a case, such as projects, keep the default image.
                switch (_nodeType)
                {
                default:
                    break;

                case PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FILE:
                    if (bShowFiles)
                    {
                        ImageIndex = 4;
                        SelectedImageIndex = 4;
                    }
                    break;

                case PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_DOCUMENTSET:
                    ImageIndex = 3;
                    SelectedImageIndex = 3;
                    break;

                case PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FOLDER:
                    ImageIndex = 2;
                    SelectedImageIndex = 2;
                    break;

                case PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_SERVER:
                    ImageIndex = 1;
                    SelectedImageIndex = 1;
                    break;

                case PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_SITE:
                    ImageIndex = 0;
                    SelectedImageIndex = 0;
                    break;
                }
            }

            public void FillInChildrensChildren()
            {
                foreach (PPTreeNode node in Nodes)
                {
                    node.FillInChildren(false);
                }
            }

            public void FillInChildren(bool bHighPriority)
            {
                // Only nodes not yet in process or done are passed on. Files never ask for
                // children, though they are still marked ChildrenRequested.
                if (_childState == ChildStateEnum.ChildrenNotRequested  ||  _childState == ChildStateEnum.ChildrenRequested)
                {
                    _childState = ChildStateEnum.ChildrenRequested;

                    if (_nodeType != PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FILE)
                    {
                        _tree.GetNodeChildren(this, bHighPriority);
                    }
                }
            }

            void _AddTreeNodes(PPTreeNode[] newNodes)
            {
                foreach (PPTreeNode node in newNodes)
                {
                    Nodes.Add(node);
                }
            }


            /// <summary>
            /// Worker thread body. A failed fetch still calls GettingChildNodesComplete, leaving the
            /// node with no children, so that thread's slot is given back; the abort at teardown is
            /// swallowed.
            /// </summary>
            public void FillInChildrenThreadProc()
            {
                try
                {
                    Uri   uri = new Uri(_login.ActualUrl);
                    string url = _BuildPath(uri.GetLeftPart(UriPartial.Authority), _resourceLocation);

                    Thread.Sleep(1);

                    PROJECTPOINTCLIENTLib.IPPScripting2 scripting2 = new PROJECTPOINTCLIENTLib.PPScripting2Class();
                    string contentsList = scripting2.GetFolderContentsList( url, _login.UserName, _login.Password);

                    NodeData[] nodeData = _ParseContentsList(contentsList);

                    foreach (NodeData data in nodeData)
                    {
                        bool bNonFileType = data.IsNonFileType();
                        // Files are kept only when _bShowFiles is set. Each child inherits this
                        // node's login and show-files choice and gets a path built under this
                        // node's location.
                        if (_bShowFiles  ||  bNonFileType)
                        {
                            string resourceLoc = _BuildPath(_resourceLocation, data.DisplayName);

                            _newNodeArray.Add(new PPTreeNode(_tree, resourceLoc, data.DisplayName, _login, _bShowFiles, data.PPType));
                        }
                    }

                    ProjectPointTree.GettingChildNodesCompleteDelegate  dele = new ProjectPointTree.GettingChildNodesCompleteDelegate(_tree.GettingChildNodesComplete);

                    // Invoke blocks this worker until GettingChildNodesComplete has run on the UI
                    // thread.
                    _tree.Invoke(dele, new object[] {this});
                }
                catch (ThreadAbortException)
                {
                }
                catch (System.Exception)
                {
                    try
                    {
                        _tree.Invoke(new ProjectPointTree.GettingChildNodesCompleteDelegate(_tree.GettingChildNodesComplete), new object[] {this});
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            string _BuildPath(string left, string right)
            {
                // Inserts a single slash unless left already ends with one, so "Site1" + "Docs"
                // and "Site1/" + "Docs" both give "Site1/Docs". Left must be non-empty.
                if (left[left.Length-1] != '/')
                {
                    return left + "/" + right;
                }
                else
                {
                    return left + right;
                }
            }

            public void AddNewNodes()
            {
                // Marking the node Done first stops later selections or expansions from fetching
                // it again.
                _childState = ChildStateEnum.Done;
                ProjectPointTree.Log("Adding nodes to " + Text);
                foreach (PPTreeNode node in _newNodeArray)
                {
                    Nodes.Add(node);
                }
            }

            private NodeData[] _ParseContentsList(string xml)
            {
                ArrayList       nodeList = new ArrayList();
                // The XML string is wrapped in a UTF-16 byte stream for XmlReader. DTDs are
                // skipped, and with no resolver no external entities are fetched.
                MemoryStream    memStream = new MemoryStream(Encoding.Unicode.GetBytes(xml));

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;

                XPathDocument   doc = new XPathDocument(XmlReader.Create(memStream, settings));
                XPathNavigator  nav = doc.CreateNavigator();
                memStream.Close();

                // Every resource element at any depth becomes one entry. A missing name or type
                // attribute reads as an empty string, which later maps to a file type.
                XPathNodeIterator iter = nav.Select("//resource");

                while (iter.MoveNext())
                {
                    string  displayName = iter.Current.GetAttribute("name", "");
                    string  resourceType = iter.Current.GetAttribute("type", "");
                    NodeData ndata = new NodeData(displayName, resourceType);

                    nodeList.Add(ndata);
                }

                return (NodeData[])nodeList.ToArray(typeof(NodeData));
            }
        }


        internal class NodeData
        {
            string _displayName;
            string _resourceType;

            public NodeData(string displayName, string resourceType)
            {
                _displayName = displayName;
                _resourceType = resourceType;
            }

            public string DisplayName
            {
                get
                {
                    return _displayName;
                }
            }

            public string ResourceType
            {
                get
                {
                    return _resourceType;
                }
            }

            /// <summary>
            /// Six type names, compared without case, count as containers. Formlog is not among
            /// them, so when files are hidden those entries are dropped even though PPType maps
            /// them to folders.
            /// </summary>
            public bool IsNonFileType()
            {
                string  lowerCase = _resourceType.ToLower();

                if (lowerCase == "buzzsaw.objects.site")
                {
                    return true;
                }
                else if (lowerCase == "buzzsaw.objects.project")
                {
                    return true;
                }
                else if (lowerCase == "buzzsaw.objects.folder")
                {
                    return true;
                }
                else if (lowerCase == "buzzsaw.objects.documentset")
                {
                    return true;
                }
                else if (lowerCase == "buzzsaw.objects.recordset")
                {
                    return true;
                }
                else if (lowerCase == "buzzsaw.objects.workingset")
                {
                    return true;
                }

                return false;
            }

            public PROJECTPOINTCLIENTLib.PPResourceType PPType
            {
                get
                {
                    // Maps the server's type string to a resource type; any unrecognised string,
                    // including an empty one, is treated as a file.
                    string lowerCase = _resourceType.ToLower();

                    if (lowerCase == "buzzsaw.objects.site")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_SITE;
                    }
                    else if (lowerCase == "buzzsaw.objects.project")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_PROJECT;
                    }
                    else if (lowerCase == "buzzsaw.objects.folder")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FOLDER;
                    }
                    else if (lowerCase == "buzzsaw.objects.formlog")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FOLDER;
                    }
                    else if (lowerCase == "buzzsaw.objects.documentset")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_DOCUMENTSET;
                    }
                    else if (lowerCase == "buzzsaw.objects.recordset")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_RECORDSET;
                    }
                    else if (lowerCase == "buzzsaw.objects.workingset")
                    {
                        return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_WORKINGSET;
                    }

                    return PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_FILE;
                }
            }
        }

        public static void Log(string s)
        {
            s = string.Format("({0}) {1}", DateTime.Now, s);
        }
    }
}
