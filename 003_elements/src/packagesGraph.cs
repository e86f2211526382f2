/*
 * Builds an in-memory graph of package relationships from a JSON response whose "value" array
 * lists source-to-target links. Each link is stored twice, in the source node's children and in
 * the target node's parents, and nodes are created on first sight and kept in the shared nodes
 * list. Depth is measured only along edges of the same family, replace/update or
 * autoInstall/detect. After each insertion, recursive walks push the new chain length up through
 * ancestors and down through descendants.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
	public class packagesGraph
	{
		public class Edge
		{
			public string type;
			/// <summary>
			/// In a parent's children map this counts edges on the longest same-family chain
			/// downward through this edge, and in a child's parents map it counts upward.
			/// </summary>
			public int maxDepth;

			public Edge(string type, int maxDepth)
			{
				this.type = type;
				this.maxDepth = maxDepth;
			}
		}

		public class Node
		{
			public string id;
			public string name;
			public string publisher;
			public string version;

			public string tooltip;
			public string detectedcount;
			public string size;

			public DateTime createdDate;
			public DateTime lastModified;
			public int deployments;

			/// <summary>
			/// Keyed by the neighbour's id, so the same link appearing twice makes Dictionary.Add
			/// throw.
			/// </summary>
			public Dictionary<string, Edge> parents;
			public Dictionary<string, Edge> children;

			public List<GraphError> graphError;

			public Node(packagesGraph graph, string id, string name, string publisher, string version)
			{
				this.id = id;
				this.name = name;
				this.publisher = publisher;
				this.version = version;

				this.children = new Dictionary<string, Edge>();
				this.parents = new Dictionary<string, Edge>();

				this.graphError = new List<GraphError>();

				// The constructor registers the node itself, so callers must not add it again.
				graph.nodes.Add(this);
			}
		}

		public class GraphError
		{
			public string type;
			public string text;
			public string nodeId;

			public GraphError(string type, string text, string nodeId)
			{
				this.type = type;
				this.text = text;
				this.nodeId = nodeId;
			}
		}

		public List<Node> nodes = new List<Node>();

		public packagesGraph(string json)
		{
			parseJson(json);
		}

		public Node getNode(string nodeId)
		{
			// Linear search that returns null when no id matches, which addEdge uses to decide
			// whether to create a node.
			return nodes.FirstOrDefault(node => node.id == nodeId);
		}

		private void addEdge
		(
			string edgeMode, 
			string parentId,
			string parentName,
			string parentPublisher,
			string parentVersion,
			string childId,
			string childName,
			string childPublisher,
			string childVersion
		)
		{
			// Substring test: modes found in "replace|update" keep that family, and any other mode
			// uses autoInstall|detect.
			string validEdgeTypes = "replace|update";
			if (!validEdgeTypes.Contains(edgeMode))
				validEdgeTypes = "autoInstall|detect";

			Node parentNode = getNode(parentId);
			if (parentNode == null)
				parentNode = new Node(this, parentId, parentName, parentPublisher, parentVersion);

			Node childNode = getNode(childId);
			if (childNode == null)
				childNode = new Node(this, childId, childName, childPublisher, childVersion);

			// Gives 1 if the child has no same-family children, otherwise their largest maxDepth
			// plus 1.
			int depth = findMaxDepth(childNode.children, validEdgeTypes);
			parentNode.children.Add(childId, new Edge(edgeMode, depth));

			// Example: after A->B and then B->C, A.children[B] rises from 1 to 2, and the walk
			// passes 3 on to A's own parents.
			updateEdgesDepth(parentNode, "parents", validEdgeTypes, (depth+1));

			depth = findMaxDepth(parentNode.parents, validEdgeTypes);
			childNode.parents.Add(parentId, new Edge(edgeMode, depth));

			updateEdgesDepth(childNode, "children", validEdgeTypes, (depth + 1));
		}

		private int findMaxDepth(Dictionary<string, Edge> edges, string validEdgeTypes)
		{
			int maxDepth = 1;

			List<KeyValuePair<string, Edge>> validEdges = edges.Where(v => validEdgeTypes.Contains(v.Value.type)).ToList();
			if (validEdges.Count > 0)
				maxDepth = validEdges.Max(v => v.Value.maxDepth) + 1;

			return maxDepth;
		}

		private void updateEdgesDepth(Node node, string direction, string validEdgeTypes, int depth)
		{
			Dictionary<string, Edge> edges;
			if (direction == "parents")
				edges = node.parents;
			else
				edges = node.children;

			foreach(KeyValuePair<string,Edge> v in edges)
			{
				if (validEdgeTypes.Contains(v.Value.type))
				{
					Node w = getNode(v.Key);

					Edge edge;
					// Updates the neighbour's reverse entry keyed by this node's id; an empty map
					// ends the whole walk, not just this branch.
					if (direction == "parents" && w.children.Count > 0)
						edge = w.children[node.id];
					else if(direction == "children" && w.parents.Count > 0)
						edge = w.parents[node.id];
					else
						return;

					edge.maxDepth = Math.Max(edge.maxDepth, depth);

					// Recomputed after the raise, so values grow by one per step away from the new
					// edge.
					if (direction == "parents")
						depth = findMaxDepth(w.children, validEdgeTypes);
					else
						depth = findMaxDepth(w.parents, validEdgeTypes);

					updateEdgesDepth(w, direction, validEdgeTypes, depth);
				}
			}
		}

		private void parseJson(string json)
		{
			dynamic response = JsonConvert.DeserializeObject(json);

			foreach (var value in response.value)
			{
				// A missing supersedenceType falls back to dependencyType for the edge mode.
				string type = (string)value["supersedenceType"];
				if (type == null)
					type = (string)value["dependencyType"];
				string edgeType = type;

				string sourceId = (string)value.sourceId;
				string sourceName = (string)value.sourceDisplayName;
				string sourcePublisher = (string)value.sourcePublisherDisplayName;
				string sourceVersion = (string)value.sourceDisplayVersion;

				string targetId = (string)value.targetId;
				string targetName = (string)value.targetDisplayName;
				string targetPublisher = (string)value.targetPublisherDisplayName;
				string targetVersion = (string)value.targetDisplayVersion;

				// The source becomes the parent and the target the child.
				addEdge
				(
				   edgeType,
				   sourceId,
				   sourceName,
				   sourcePublisher,
				   sourceVersion,
				   targetId,
				   targetName,
				   targetPublisher,
				   targetVersion
				);
			}
		}
	}
}
